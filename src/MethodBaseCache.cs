/*
 * Caches a reflected method with its parameter types and extension flag. The flag comes either
 * directly or from SYNC_METHOD_EXTENSION in the method flags, and ResultType is left for callers
 * to fill.
 */
using System;
using System.Reflection;
using System.Linq;
using Telsalin.CoreBridge.SyncStructs;

namespace Telsalin.CoreBridge
{
    internal class MethodBaseCache
    {
        internal Type[] pTypes;
        internal MethodBase fn;
        internal bool extension;
        internal MethodFlags methodFlags;
        internal Type ResultType;
        public delegate Type get_ResultType_delegate(MemberInfo m);
        internal MethodBaseCache(MethodBase fn_, bool extension_)
        {
            this.fn = fn_;
            this.extension = extension_;
            this.pTypes = fn.GetParameters().Select(x => x.ParameterType).ToArray();
        }

        internal MethodBaseCache(MethodBase fn_, MethodFlags methodFlags_)
            : this(fn_, methodFlags_.HasFlag(MethodFlags.SYNC_METHOD_EXTENSION))
        {
            this.methodFlags = methodFlags_;
        }
    }
}
