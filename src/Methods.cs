/*
 * Caches reflected members of .NET types under string keys, picks and calls the overload that fits
 * the interpreter's arguments, and hands the result back to the workspace. MemberCache.Find looks
 * up a key built from type, name and flags, asks a caller-supplied delegate for members on a miss,
 * and then, once per cache entry, adds extension methods registered by AddExtensionMethods for the
 * type or any base type. Each MemberCache wraps MethodCache lists whose MemberSyntax bits record
 * whether any overload takes arguments or returns a value. ExecuteMethod drives a call:
 * GetMatchAndArgs chooses an overload and converts the arguments, InvokeMatch runs it and copies
 * by-reference results back, and the result is stored either as an object reference or as
 * converted data. The two static dictionaries are shared by every caller, and Clear sets both to
 * null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Telsalin.CoreBridge.Exceptions;
using Telsalin.CoreBridge.MethodStructs;
using Telsalin.CoreBridge.SyncStructs;

namespace Telsalin.CoreBridge
{
    /// <summary>
    /// Holds every overload of one member with its flags, and gathers in MemberSyntax what the set
    /// as a whole needs from the caller.
    /// </summary>
    internal class MethodCache
    {
        internal List<MethodBaseCache> fns = new();
        /// <summary>
        /// Union of fsynRSLT and fsynRARG over all added overloads; a bit is never cleared once
        /// set.
        /// </summary>
        internal fSYN MemberSyntax;

        /// <summary>
        /// A null method is ignored, so property caches can pass a missing getter or setter
        /// straight in.
        /// </summary>
        internal void Add(MethodBase method, MethodFlags methodFlags, MethodBaseCache.get_ResultType_delegate get_ResultType)
        {
            if (null != method)
            {
                // An extension method's first parameter is the receiver, so it only counts as
                // taking arguments with more than one parameter: a receiver alone leaves fsynRARG
                // clear, while a receiver plus an int sets it.
                var ext = (methodFlags & MethodFlags.SYNC_METHOD_EXTENSION) != 0;
                var b = new MethodBaseCache(method, methodFlags);
                fns.Add(b);
                if (get_ResultType != null)
                    b.ResultType = get_ResultType(method);
                if (b.ResultType != null)
                    MemberSyntax |= fSYN.fsynRSLT;
                // Generic methods set fsynRARG even when they have no parameters.
                if (b.pTypes.Length > (ext ? 1 : 0) || method.IsGenericMethod)
                    MemberSyntax |= fSYN.fsynRARG;
            }
        }

        internal int Count
            => fns.Count();

        internal void Add(MethodBase method, MethodBaseCache.get_ResultType_delegate get_ResultType)
        {
            Add(method, MethodFlags.SYNC_METHOD_DEFAULT, get_ResultType);
        }

        /// <summary>
        /// Every member must be a MethodBase; the foreach cast throws InvalidCastException for a
        /// field, property or event.
        /// </summary>
        internal static MethodCache new_cache(MemberInfo[] members, MethodFlags methodFlags, MethodBaseCache.get_ResultType_delegate get_ResultType)
        {
            var rslt = new MethodCache();
            foreach (MethodBase method in members)
                rslt.Add(method, methodFlags, get_ResultType);
            return rslt;
        }

        internal static MethodCache new_cache(MemberInfo[] members)
        {
            return new_cache(members, MethodFlags.SYNC_METHOD_DEFAULT, null);
        }
    }

    /// <summary>
    /// Describes one named member of one type after lookup; which of fns, extension_fns, getters
    /// and setters, field or event_info is filled depends on the factory that built it, and MemberType
    /// records the member kind.
    /// </summary>
    internal class MemberCache
    {
        /// <summary>
        /// Process-wide cache keyed by Key(type, name, iflags); entries are added once and never
        /// replaced.
        /// </summary>
        private static Dictionary<string, MemberCache> caches = new();
        /// <summary>
        /// Extension methods grouped by receiver type and name, filled by AddExtensionMethods and
        /// read by Find.
        /// </summary>
        private static Dictionary<string, MethodInfo[]> extensions = new();
        internal MethodCache extension_fns;
        internal MethodCache fns;
        internal MethodCache getters;
        internal MethodCache setters;
        internal FieldInfo field;
        internal EventInfo event_info;
        internal MemberTypes MemberType;
        internal int MemberClass;
        internal fSYN MemberSyntax;
        /// <summary>
        /// Set once Find has merged extension methods into this entry, so the base-type walk runs
        /// once per cached entry.
        /// </summary>
        private bool searched;
        internal MethodFlags methodFlags;
        private string desc;

        /// <summary>
        /// Only the first member is used for the description, so members must not be empty.
        /// </summary>
        private MemberCache(MemberInfo[] m)
            => desc = $"\"{m[0].DeclaringType}:{m[0]}\"";

        internal static void Clear()
        {
            caches = null;
            extensions = null;
        }

        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public override string ToString()
            => GetType().ToString() + "->" + desc;

        /// <summary>
        /// Void maps to null, so a null ResultType means no value comes back; the cast requires a
        /// MethodInfo.
        /// </summary>
        internal static Type GetMemberResultType(MemberInfo m)
        {
            var rslt = ((MethodInfo)m).ReturnType;
            return rslt == typeof(void) ? null : rslt;
        }

        internal static MemberCache MemberCacheForMethods(MemberInfo[] members, MethodFlags methodFlags)
        {
            var rslt = new MemberCache(members);
            var m = members[0];
            var fn = (MethodInfo)m;
            rslt.MemberType = MemberTypes.Method;
            rslt.MemberClass = 3;

            // Array.CreateInstance and interface-returning methods are flagged to keep their
            // result as an object reference instead of converting it to interpreter data.
            if (m.DeclaringType == typeof(Array) && m.Name == "CreateInstance")
                methodFlags |= MethodFlags.SYNC_METHOD_SAVE_AS_OBJECT;
            else if (fn.ReturnType.IsInterface)
                methodFlags |= MethodFlags.SYNC_METHOD_SAVE_AS_OBJECT;

            if (fn.ReturnType != null && fn.ReturnType != typeof(void))
                methodFlags |= MethodFlags.SYNC_METHOD_FORCE_RESULT;

            rslt.methodFlags = methodFlags;
            var cache = MethodCache.new_cache(members, rslt.methodFlags, GetMemberResultType);
            rslt.MemberSyntax = cache.MemberSyntax;
            // Extension-only overloads are kept apart from the type's own methods.
            if ((methodFlags & MethodFlags.SYNC_METHOD_EXTENSION) != 0)
                rslt.extension_fns = cache;
            else
                rslt.fns = cache;
            return rslt;
        }

        internal static MemberCache MemberCacheForField(MemberInfo[] members)
        {
            var rslt = new MemberCache(members);
            var m = members[0];
            rslt.field = (FieldInfo)m;
            rslt.MemberClass = 1;
            rslt.MemberSyntax = fSYN.fsynRSLT;
            rslt.MemberType = MemberTypes.Event;
            return rslt;
        }

        internal static MemberCache MemberCacheForEvent(MemberInfo[] members)
        {
            var rslt = new MemberCache(members);
            var m = members[0];
            rslt.event_info = (EventInfo)m;
            rslt.MemberClass = 8;
            return rslt;
        }

        internal static MemberCache MemberCacheForConstructors(MemberInfo[] members)
        {
            var rslt = new MemberCache(members);
            rslt.fns = MethodCache.new_cache(members);
            rslt.MemberClass = 3;
            rslt.MemberSyntax = rslt.fns.MemberSyntax;
            rslt.MemberType = MemberTypes.Constructor;
            rslt.methodFlags = MethodFlags.SYNC_METHOD_SAVE_AS_OBJECT;
            return rslt;
        }

        internal static MemberCache MemberCacheForProperty(MemberInfo[] members)
        {
            var rslt = new MemberCache(members);
            rslt.getters = new();
            rslt.setters = new();
            rslt.MemberType = MemberTypes.Property;
            foreach (var m in members)
            {
                var pi = (PropertyInfo)m;
                if (pi.GetIndexParameters().Length != 0)
                    rslt.MemberSyntax |= fSYN.fsynRARG;
                // Each indexer overload adds its own accessor pair; a read-only or write-only
                // property passes null, which MethodCache.Add skips.
                rslt.getters.Add(pi.GetGetMethod(), GetMemberResultType);
                rslt.setters.Add(pi.GetSetMethod(), GetMemberResultType);
            }
            rslt.MemberClass = 2;
            return rslt;
        }

        /// <summary>
        /// For example, a type, the name Length and flags 0 give the type's assembly-qualified
        /// name, Length and 0 joined by colons.
        /// </summary>
        private static string Key(Type t, string name, int iflags)
            => $"{t.AssemblyQualifiedName}:{name}:{iflags}";

        private static MemberCache Find(string s)
        {
            return caches.TryGetValue(s, out var x) ? x : null;
        }

        internal delegate MemberInfo[] MemberCacheFind_delegate(Type type, object obj, string name);

        /// <summary>
        /// Any exception during lookup, including a duplicate key in Add, is swallowed, and the
        /// entry found so far, possibly null, is returned.
        /// </summary>
        internal static MemberCache Find(Type type, object obj, string name, int iflags, MemberCacheFind_delegate del)
        {
            MemberCache rslt = null;
            try
            {
                var k = Key(type, name, iflags);
                rslt = Find(k);
                // The delegate is only asked on a cache miss, and an empty answer adds nothing, so
                // a later call asks again.
                if (rslt == null && del != null)
                {
                    var m = del(type, obj, name);
                    if (m.Length != 0)
                        rslt = Add(k, m);
                }
                if (rslt == null || !rslt.searched)
                {
                    List<MethodInfo> fns = null;
                    // Walks the type and every base type, so extensions declared for a base class
                    // also apply to derived types; overloads are gathered from the most derived
                    // type outward.
                    for (var t = type; t != null; t = t.BaseType)
                    {
                        // AddExtensionMethods stores its keys with iflags 0, so only lookups made
                        // with iflags 0 match here.
                        var ke = Key(t, name, iflags);
                        if (extensions.TryGetValue(ke, out var m) && m.Length > 0)
                        {
                            if (fns == null)
                                fns = new();
                            fns.AddRange(m);
                        }
                    }
                    if (fns != null)
                    {
                        // With no ordinary member the entry consists of extension methods only;
                        // otherwise they are attached beside the existing fns.
                        if (rslt == null)
                            rslt = MemberCacheForMethods(fns.ToArray(), MethodFlags.SYNC_METHOD_EXTENSION);
                        else
                        {
                            rslt.extension_fns = MethodCache.new_cache(fns.ToArray(), MethodFlags.SYNC_METHOD_EXTENSION, GetMemberResultType);
                            rslt.MemberSyntax |= rslt.extension_fns.MemberSyntax;
                        }
                    }
                    if (rslt != null)
                        rslt.searched = true;
                }
            }
            catch { }
            return rslt;
        }

        internal static MemberCache Find(Type type, string name)
        {
            return Find(type, null, name, 0, null);
        }

        internal static MemberCache Find(Type type, string name, MemberCacheFind_delegate del)
        {
            return Find(type, null, name, 0, del);
        }

        private static MemberTypes member_type(MemberInfo[] members)
        {
            return members[0].MemberType;
        }

        /// <summary>
        /// The first member's kind picks the factory, so all members must be of one kind;
        /// Dictionary.Add throws if the key is already cached.
        /// </summary>
        internal static MemberCache Add(string key, MemberInfo[] members, MethodFlags methodFlags)
        {
            MemberCache rslt = null;
            var m = member_type(members);
            switch (m)
            {
                case MemberTypes.Method:
                    rslt = MemberCacheForMethods(members, methodFlags);
                    break;
                case MemberTypes.Constructor:
                    rslt = MemberCacheForConstructors(members);
                    break;
                case MemberTypes.Property:
                    rslt = MemberCacheForProperty(members);
                    break;
                case MemberTypes.Field:
                    rslt = MemberCacheForField(members);
                    break;
                case MemberTypes.Event:
                    rslt = MemberCacheForEvent(members);
                    break;
            }
            rslt.MemberType = m;

            caches.Add(key, rslt);
            return rslt;
        }
        internal static MemberCache Add(string key, MemberInfo[] members)
        {
            return Add(key, members, MethodFlags.SYNC_METHOD_DEFAULT);
        }

        /// <summary>
        /// Assemblies without an assembly-level ExtensionAttribute are skipped entirely.
        /// </summary>
        internal static void AddExtensionMethods(Assembly ass)
        {
            var ext = typeof(System.Runtime.CompilerServices.ExtensionAttribute);
            var attrs = ass.GetCustomAttributes(ext);
            if (attrs.Count() != 0)
            {
                // Collects extension methods from public exported types that carry the attribute
                // and groups them by receiver type and method name, so overloads on the same
                // receiver share one entry.
                var all = ass.GetExportedTypes()
                    .Where((Type t) => t.IsPublic && t.GetCustomAttribute(ext, true) != null)
                    .SelectMany((Type t) => t.GetMethods().Where((MethodInfo m) => m.GetCustomAttribute(ext) != null))
                    .GroupBy((MethodInfo x) => Key(x.GetParameters()[0].ParameterType, x.Name, 2));
                foreach (var rf in all)
                {
                    var fns = rf.ToArray();
                    var k = Key(fns[0].GetParameters()[0].ParameterType, fns[0].Name, 0);
                    // A group whose key is already present, for instance from an earlier assembly,
                    // is not added; the first registration wins.
                    if (!extensions.TryGetValue(k, out var rslt))
                        extensions.Add(k, fns);
                }
            }
        }

        /// <summary>
        /// Builds a new cache of the overloads whose generic parameter count equals types.Length,
        /// each closed over those types: with types holding int, Foo&lt;T&gt;(T) becomes
        /// Foo&lt;int&gt; and Foo&lt;T,U&gt;() is dropped. Overloads whose MakeGenericMethod call
        /// throws are skipped, and the last exception is reported only if none succeeded. If no
        /// overload had the right count and none threw, the result is ENONE with rslt null.
        /// </summary>
        internal Error FilterByGenerics(nint sdyalog, Type[] types, out MemberCache rslt)
        {
            var rc = Error.ENONE;
            Exception e = null;
            List<MemberInfo> li = new();
            rslt = null;
            foreach (var f in (fns ?? extension_fns).fns)
            {
                var mi = (MethodInfo)f.fn;
                try
                {
                    if (mi.GetGenericArguments().Length == types.Length)
                    {
                        mi = mi.MakeGenericMethod(types);
                        li.Add(mi);
                    }
                }
                catch (Exception x)
                {
                    e = x;
                }
            }
            if (li.Count != 0)
                rslt = MemberCacheForMethods(li.ToArray(), methodFlags);
            else if (e != null)
            {
                Utils.SetException(new Workspace(sdyalog), e);
                rc = Error.EEXCEPTION;
            }
            return rc;
        }
    }

    static class Methods
    {
        /// <summary>
        /// Lists the signature text of both ordinary and extension overloads and writes it to the
        /// result; it always returns 1.
        /// </summary>
        public static int GetMethodDisplayForm(Workspace workspace, GetMethodDisplayFormArgs args)
        {
            int rc = 0;
            var methods = args.methods;
            List<string> mi = new(5);

            if (methods.fns != null)
                mi.AddRange(methods.fns.fns.Select(m => m.fn.ToString()));

            if (methods.extension_fns != null)
                mi.AddRange(methods.extension_fns.fns.Select(m => m.fn.ToString()));

            var locp = args.rslt(workspace);
            locp.stringstopock(mi, mi.Count());
            rc = 1;
            return rc;
        }

        /// <summary>
        /// Reads a zero-terminated list of handles: entries are counted up to the first zero, then
        /// each is resolved to its saved Type. Two handles followed by zero give a two-element
        /// array; a zero pointer, or a list starting with zero, gives null.
        /// </summary>
        internal static Type[] GetTypeArray(nint handles)
        {
            Type[] types = null;
            if (handles != nint.Zero)
            {
                int n = 0;
                int i = 0;
                while (IntPtr.Zero != handles.ReadIntPtr(i))
                {
                    i++;
                    n++;
                }
                if (0 != n)
                {
                    types = new Type[n];
                    for (i = 0; i < n; i++)
                        types[i] = (Type)GCHANDLE.GetSavedObject(handles.ReadIntPtr(i));
                }
            }
            return types;
        }

        public static Error GetMatchAndArgs(Workspace workspace, ExecuteMethodArgs args, MemberCache cache, out object[] Args, out ByRef[] ByRefs, out MethodBaseCache overload)
        {
            Error e = Error.EDOMAIN;
            var locp = args.args(workspace);
            Args = null;
            overload = null;
            ByRefs = null;
            try
            {
                var types = GetTypeArray(args.types);
                var casts = GetTypeArray(args.casts);
                // A failed match leaves Args and ByRefs null and stores generics_error in args.
                overload = Arguments.FindMatch(cache, locp, types, out e, out int generics_error);
                if (e == Error.ENONE)
                {
                    Args = Arguments.Convert(overload, casts, args.id, locp, out ByRefs);
                }
                else args.generics_error = generics_error;
            }
            catch (Exception x)
            {
                e = Utils.ReturnException(workspace, x);
            }
            // Runs after both success and caught exceptions, since the catch turns every exception
            // into an error code.
            locp.release();
            return e;
        }

        public static Error GetMatchAndArgs(Workspace workspace, ExecuteMethodArgs args, out object[] Args, out ByRef[] ByRefs, out MethodBaseCache overload)
        {
            return GetMatchAndArgs(workspace, args, args.methods, out Args, out ByRefs, out overload);
        }

        /// <summary>
        /// With an instance, ConstructorInfo.Invoke reruns the constructor on that existing object;
        /// without one it creates and returns a new object.
        /// </summary>
        static int CallConstructor(MethodBaseCache overload, object inst, object[] Args, out object result)
        {
            Error rc = 0;
            result = null;
            if (inst != null)
            {
                result = ((ConstructorInfo)overload.fn).Invoke(inst, Args);
            }
            else
            {
                result = ((ConstructorInfo)overload.fn).Invoke(Args);
            }
            return (int)rc;
        }

        internal static Error InvokeMatch(Workspace workspace, MethodBaseCache overload, object o, object[] Args, ByRef[] ByRefs, bool baseref, out object result)
        {
            var rc = Error.ENONE;
            result = null;
            try
            {
                if (overload.fn.MemberType == MemberTypes.Constructor)
                {
                    CallConstructor(overload, o, Args, out result);
                }
                else
                {
                    var fn = overload.fn;
                    // A base call looks for a method named $BASE followed by the overload's name
                    // on the runtime type and then its base types, taking the first found; if none
                    // exists, the overload itself is called.
                    if (baseref)
                    {
                        MethodBase baseFn = null;
                        var newname = "$BASE" + overload.fn.Name;
                        for (var t = o.GetType(); t != null && baseFn == null; t = t.BaseType)
                            baseFn = t.GetMethod(newname);
                        if (baseFn != null)
                            fn = baseFn;
                    }
                    result = fn.Invoke(o, Args);
                    // Reflection writes out and ref results into the Args array, so they are
                    // copied back into the matching ByRef holders after the call.
                    if (ByRefs != null)
                        for (int i = 0; i < Args.Length; i++)
                            if (ByRefs[i] != null)
                                ByRefs[i].Value = Args[i];
                }

                rc = Error.ENONE;
            }
            catch (Exception e)
            {
                (rc, var x) = Utils.GetReturnableException(e);
                // On failure, result carries the exception object, which ExecuteMethod passes to
                // Utils.SetException when the code is EEXCEPTION.
                result = x;
            }
            return rc;
        }


        /// <summary>
        /// Runs one call from the interpreter: match and convert arguments, invoke, then store the
        /// result; the final error code is both returned and written to args.error.
        /// </summary>
        public static Error ExecuteMethod(Workspace workspace, ExecuteMethodArgs args)
        {
            Error rc;
            var locp = new LOCALP(workspace);
            var mem = args.methods;
            var locd = args.args(workspace);
            object result = null;
            bool save_obj = mem.methodFlags.HasFlag(MethodFlags.SYNC_METHOD_SAVE_AS_OBJECT);
            rc = GetMatchAndArgs(workspace, args, out object[] Args, out ByRef[] ByRefs, out MethodBaseCache overload);
            if (rc == Error.ENONE)
            {
                rc = InvokeMatch(workspace, overload, args.id, Args, ByRefs, args.baseref != 0, out result);
                if (rc == Error.EEXCEPTION)
                    rc = Utils.SetException(workspace, (Exception)result);
                else if (rc == Error.ENONE)
                {
                    try
                    {
                        // Object results go into the namespace, tagged with the declared type when
                        // it is an interface; other non-void results are converted using the
                        // runtime type when the value is non-null, so a method declared to return
                        // object that returns an int is converted as an int. Void methods store
                        // nothing.
                        if (save_obj)
                        {
                            var ret = overload.ResultType != null && overload.ResultType.IsInterface ? overload.ResultType : null;
                            locd.objtonamespace(result, ret);
                        }
                        else if (null != overload.ResultType)
                            locd.objtopock(result, result != null ? result.GetType() : overload.ResultType);
                    }
                    catch (Exception e)
                    {
                        rc = Utils.ReturnException(workspace, e);
                    }
                }
            }
            // Cutp runs on every path, including a failed match.
            locp.Cutp();
            args.error = (int)rc;
            return rc;
        }

        internal static MethodInfo[] FindMethods(Type t, BindingFlags binding, string name)
        {
            // Type.FilterName matches the exact name, so every overload of that name with the
            // given binding comes back.
            var finfo = t.FindMembers(MemberTypes.Method, binding, Type.FilterName, name);
            var overloads = new MethodInfo[finfo.Length];
            for (int i = 0; i < finfo.Length; i++)
                overloads[i] = (MethodInfo)finfo[i];
            return overloads;
        }

        internal static MethodInfo[] GetConversionOps(string which, Type t, Type target)
        {
            var rslt = FindMethods(t, BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance, which);
            // Keeps only operators whose return type equals target, e.g. op_Explicit operators on
            // decimal that return int when target is int.
            rslt = rslt.Where(fn => fn.ReturnType.Equals(target)).ToArray();
            return rslt;
        }

        internal static MemberCache GetOpExplicits(Type t, Type target)
        {
            MemberCache rslt = null;
            // Null is returned when t has no explicit operator producing target.
            var explicits = GetConversionOps("op_Explicit", t, target);
            if (explicits.Length != 0)
            {
                rslt = MemberCache.MemberCacheForMethods(explicits, MethodFlags.SYNC_METHOD_DEFAULT);
            }
            return rslt;
        }
        internal static MemberCache GetOpImplicits(Type t)
        {
            MemberCache rslt = null;
            // t is also passed as the target, so only implicit operators that return t itself are
            // kept.
            var implicits = GetConversionOps("op_Implicit", t, t);
            if (implicits.Length != 0)
            {
                rslt = MemberCache.MemberCacheForMethods(implicits, MethodFlags.SYNC_METHOD_DEFAULT);
            }
            return rslt;
        }

        /// <summary>
        /// Closes the ordinary overloads of cache over types through FilterByGenerics, or its
        /// extension methods when it has no ordinary ones.
        /// </summary>
        public static Error MakeGenericFunction(nint sdyalog, MemberCache cache, Type[] types, out MemberCache rslt)
        {
            return cache.FilterByGenerics(sdyalog, types, out rslt);
        }
    }
}
