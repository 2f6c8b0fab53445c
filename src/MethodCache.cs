/*
 * Collects the overloads of one member as MethodBaseCache entries and builds a syntax mask from
 * them: a result bit when any overload has a result type, and an argument bit when any overload
 * takes parameters beyond an extension method's receiver.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Telsalin.CoreBridge.ExportStructs;

namespace Telsalin.CoreBridge
{
    internal class MethodCache
    {
        internal List<MethodBaseCache> fns;
        internal fSYN MemberSyntax;
        internal void Add(MethodBase method, bool extension, MethodBaseCache.get_ResultType_delegate get_ResultType)
        {
            if (null != method)
            {
                var mm = new MethodBaseCache(method, extension);
                this.fns.Add(mm);
                if (get_ResultType != null)
                {
                    mm.ResultType = get_ResultType(method);
                }
                if (mm.ResultType != null)
                {
                    this.MemberSyntax |= fSYN.fsynRSLT;
                }
                // The receiver of an extension method is not counted: an extension whose only
                // parameter is its receiver adds no argument bit, while one with two parameters
                // does.
                if (mm.pTypes.Length > 0 + (extension ? 1 : 0))
                {
                    this.MemberSyntax |= fSYN.fsynRARG;
                }
            }
        }
        internal int Count
        {
            get { return this.fns.Count(); }
        }
        internal void Add(MethodBase method, MethodBaseCache.get_ResultType_delegate get_ResultType)
        {
            this.Add(method, false, get_ResultType);
        }
        internal MethodCache()
        {
            this.fns = new List<MethodBaseCache>();
        }
        internal static MethodCache new_cache(MemberInfo[] members, bool extension, MethodBaseCache.get_ResultType_delegate get_ResultType)
        {
            var cache = new MethodCache();
            // The foreach casts each member to MethodBase, so a member of any other kind throws
            // InvalidCastException.
            foreach (MethodBase m in members)
            {
                cache.Add(m, extension, get_ResultType);
            }
            return cache;
        }
        internal static MethodCache new_cache(MemberInfo[] members)
        {
            return new_cache(members, false, null);
        }
    }
}
