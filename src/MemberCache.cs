/*
 * Caches reflection lookups of a .NET member name on a type, and invokes the chosen overload for
 * the workspace. MemberCache.Find builds a key from type, name and flags, and returns the cached
 * entry. On a miss it asks a caller-supplied delegate for the members and stores the result
 * through Add. Add picks a factory by member kind. Extension methods registered per assembly by
 * AddExtensionMethods are merged into an entry once, the first time it is looked up.
 * Methods.ExecuteMethod then resolves an overload and converts the arguments through
 * GetMatchAndArgs, calls it through InvokeMatch, and turns the result into a workspace value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using A = Telsalin.CoreBridge.Arguments;
using M = Telsalin.CoreBridge.Methods;

namespace Telsalin.CoreBridge
{
    /// <summary>
    /// One entry per member name on a type; which of the MethodCache, field and event slots get
    /// filled depends on the factory that built it.
    /// </summary>
    internal class MemberCache
    {
        /// <summary>
        /// Keyed by Key(type, name, iflags); entries are only ever added, and a second Add with the
        /// same key makes Dictionary.Add throw.
        /// </summary>
        static Dictionary<string, MemberCache> caches = new();
        /// <summary>
        /// Maps a key built from an extension method's first parameter type and name to every such
        /// method; filled by AddExtensionMethods and read only by Find's walk over base types.
        /// </summary>
        static Dictionary<string, MethodInfo[]> extensions = new();
        /// <summary>
        /// The members array must be non-empty, because the debug text is taken from its first
        /// element, e.g. "System.String:System.String Trim()" in quotes.
        /// </summary>
        MemberCache(MemberInfo[] m)
        {
            desc = $"\"{m[0].DeclaringType.ToString()}:{m[0].ToString()}\"";
        }

        /// <summary>
        /// Only the slots for the cached kind are set: methods use fns or extension_fns (or both
        /// after Find merges extensions), constructors use fns, and properties use getters and
        /// setters.
        /// </summary>
        internal MethodCache extension_fns, fns, getters, setters;

        internal FieldInfo field;

        internal EventInfo event_info;

        internal MemberTypes MemberType;
        /// <summary>
        /// Set by the factories as 1 for fields, 2 for properties, 3 for methods and constructors,
        /// and 8 for events.
        /// </summary>
        internal int MemberClass;
        internal fSYN MemberSyntax; // the syntax needed for invocation

        internal static void Clear() // when clearing assemblies
        {
            caches = null; extensions = null;
        }

        /// <summary>
        /// Only set once an entry exists, so a name with neither members nor extensions repeats the
        /// base-type walk on every Find.
        /// </summary>
        bool searched = false; // have we searched this type for extension methods?
        internal bool force_as_object = false; // need to force result as Namespace because result is an Array rather than an element of one
        string desc; // just for debugging - use ToString() to see what we found

        [ExcludeFromCodeCoverage]
        public override string ToString()
        {
            return GetType().ToString() + "->" + desc;
        }

        /// <summary>
        /// Passed as the result-type callback to MethodCache; m must be a MethodInfo, and a void
        /// return becomes null so ExecuteMethod skips converting the result.
        /// </summary>
        internal static Type GetMemberResultType(MemberInfo m)
        {
            Type t = ((MethodInfo)m).ReturnType;
            if (t == typeof(void))
            {
                t = null;
            }
            return t;
        }

        /// <summary>
        /// Only the first member decides force_as_object, so overloads with differing return types
        /// share the choice made for members[0].
        /// </summary>
        internal static MemberCache MemberCacheForMethods(MemberInfo[] members, bool extension)
        {
            MemberCache cache = new(members);
            MethodCache fns = MethodCache.new_cache(members, extension, GetMemberResultType);
            MemberInfo first = members[0];
            MethodInfo method = (MethodInfo)first;
            cache.MemberType = MemberTypes.Method;
            if (extension)
            {
                cache.extension_fns = fns;
            }
            else
            {
                cache.fns = fns;
            }
            cache.MemberClass = 3;
            cache.MemberSyntax = fns.MemberSyntax;
            // Array.CreateInstance returns a whole Array, so the result is wrapped as an object
            // rather than converted element by element.
            if (first.DeclaringType == typeof(Array) && first.Name == "CreateInstance")
            {
                cache.force_as_object = true;
            }
            else if (method.ReturnType.IsInterface) // interfaces need wrapping to be useful
            {
                cache.force_as_object = true;
            }
            return cache;
        }
        /// <summary>
        /// Fields get the plain result syntax; the MemberType set here is replaced by Add with the
        /// member's own kind when the entry comes through Add.
        /// </summary>
        internal static MemberCache MemberCacheForField(MemberInfo[] members)
        {
            MemberCache cache = new(members);
            cache.field = (FieldInfo)members[0];
            cache.MemberClass = 1;
            cache.MemberSyntax = fSYN.fsynRSLT;
            cache.MemberType = MemberTypes.Event;
            return cache;
        }
        /// <summary>
        /// Events receive no MemberSyntax, so it keeps its default value.
        /// </summary>
        internal static MemberCache MemberCacheForEvent(MemberInfo[] members)
        {
            MemberCache cache = new(members);
            cache.event_info = (EventInfo)members[0];
            cache.MemberClass = 8;
            return cache;
        }
        internal static MemberCache MemberCacheForConstructors(MemberInfo[] members)
        {
            MemberCache cache = new(members);
            cache.fns = MethodCache.new_cache(members); // constructors are always statics
            cache.MemberClass = 3;
            cache.MemberSyntax = cache.fns.MemberSyntax;
            cache.MemberType = MemberTypes.Constructor;
            cache.force_as_object = true; // constructors are always returned as objects
            return cache;
        }

        /// <summary>
        /// Each property with this name adds its accessors, so indexer overloads all land in the
        /// same getters and setters caches.
        /// </summary>
        internal static MemberCache MemberCacheForProperty(MemberInfo[] members)
        {
            MemberCache cache = new(members);
            cache.getters = new();
            cache.setters = new();
            cache.MemberType = MemberTypes.Property;

            foreach (PropertyInfo p in members)
            {
                // Any single indexed property is enough to mark the whole entry as taking
                // arguments.
                if (p.GetIndexParameters().Length != 0)
                {
                    cache.MemberSyntax |= fSYN.fsynRARG;
                }
                // GetGetMethod and GetSetMethod return null when the property has no public
                // accessor of that kind.
                cache.getters.Add(p.GetGetMethod(), GetMemberResultType);
                cache.setters.Add(p.GetSetMethod(), GetMemberResultType);
            }
            cache.MemberClass = 2;
            return cache;
        }
        /// <summary>
        /// The assembly-qualified name keeps identically named types from different assemblies
        /// apart, e.g. System.String, name "Trim", flags 0 gives "&lt;qualified name&gt;:Trim:0".
        /// </summary>
        static string Key(Type t, string name, int iflags)
        {
            return t.AssemblyQualifiedName + ":" + name + ":" + iflags.ToString();
        }

        static MemberCache Find(string s)
        {
            if (caches.TryGetValue(s, out MemberCache result))
            {
                return result;
            }
            return null;
        }

        internal delegate MemberInfo[] MemberCacheFind_delegate(Type type, object obj, string name);
        /// <summary>
        /// Any exception inside the lookup is swallowed, and the entry built so far is returned,
        /// which may be null.
        /// </summary>
        internal static MemberCache Find(Type type, object obj, string name, int iflags, MemberCacheFind_delegate del)
        {
            MemberCache cache = null;

            try
            {
                string key = Key(type, name, iflags);

                cache = Find(key);
                // The delegate runs only on a miss, and a null delegate makes this a pure cache
                // probe.
                if (cache == null && del != null)
                {
                    MemberInfo[] members = del(type, obj, name);
                    // An empty member list adds nothing, so the next Find with the same key calls
                    // the delegate again.
                    if (members.Length > 0) cache = Add(key, members);
                }

                if (cache == null || !cache.searched)
                {
                    List<MethodInfo> temp = null;
                    // Walks the type and then each class up the BaseType chain, collecting
                    // extension methods registered for any of them under the same name and flags.
                    for (Type parent = type; parent != null; parent = parent.BaseType) // check for extension methods
                    {
                        string extkey = Key(parent, name, iflags);
                        if (extensions.TryGetValue(extkey, out MethodInfo[] extension_methods) && extension_methods.Length != 0)
                        { // we found one or more instance methods for this name
                            if (temp == null)
                            {
                                temp = new List<MethodInfo>();
                            }
                            temp.AddRange(extension_methods);
                        }
                    }
                    if (temp != null) // we found some extension methods to add
                    {
                        // This local shadows the static extensions field for the rest of the
                        // block; the lookups above used the static dictionary.
                        MemberInfo[] extensions;

                        // With no ordinary members, the entry is built from the extension methods
                        // alone and cached nowhere but in the returned object.
                        if (cache == null) // none found
                        {
                            extensions = temp.ToArray();
                            cache = MemberCacheForMethods(extensions, true);
                        }
                        else
                        {
                            // Extension overloads are kept apart from fns, and their syntax bits
                            // are OR-ed into the entry's existing syntax.
                            cache.extension_fns = MethodCache.new_cache(extensions = temp.ToArray(), true, GetMemberResultType);
                            cache.MemberSyntax |= cache.extension_fns.MemberSyntax;
                        }
                    }
                    if (cache != null) cache.searched = true; // stop searching for extensions
                }
            }
            catch (Exception)
            {
            }
            return cache;
        }
        /// <summary>
        /// Uses flags 0 and no delegate, so it only finds entries already added under flags 0.
        /// </summary>
        internal static MemberCache Find(Type type, string name)
        { // no method cache
            return Find(type, null, name, 0, null);
        }
        internal static MemberCache Find(Type type, string name, MemberCacheFind_delegate del)
        {
            return Find(type, null, name, 0, del);
        }

        static MemberTypes member_type(MemberInfo[] members)
        {
            return members[0].MemberType;
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException when the key already exists; callers reached
        /// through Find have that caught there.
        /// </summary>
        internal static MemberCache Add(string key, MemberInfo[] members, bool extension)
        {

            MemberCache cache = null;
            MemberTypes member_type;

            switch (member_type = MemberCache.member_type(members))
            {
                case MemberTypes.Method:
                    cache = MemberCacheForMethods(members, extension);
                    break;
                case MemberTypes.Constructor:
                    cache = MemberCacheForConstructors(members);
                    break;
                case MemberTypes.Property:
                    cache = MemberCacheForProperty(members);
                    break;
                case MemberTypes.Field:
                    cache = MemberCacheForField(members);
                    break;
                case MemberTypes.Event:
                    cache = MemberCacheForEvent(members);
                    break;
                default:
                    break;
            }

            // The first member's reported kind replaces whatever MemberType the factory set.
            cache.MemberType = member_type;

            caches.Add(key, cache);
            return cache;
        }
        internal static MemberCache Add(string key, MemberInfo[] members)
        {
            return Add(key, members, false);
        }

        /// <summary>
        /// Registers a set of extension methods only once per key, so when two assemblies extend
        /// the same type with the same name, the set loaded first wins.
        /// </summary>
        internal static void AddExtensionMethods(System.Reflection.Assembly ass)
        {
            // see if this Assembly defines any methods or classes that use the [Extension] attribute
            Type ext = typeof(System.Runtime.CompilerServices.ExtensionAttribute);

            // The C# compiler marks an assembly with ExtensionAttribute when it declares extension
            // methods, so assemblies without it are skipped cheaply.
            if (ass.GetCustomAttributes(ext).Count() != 0) // we have something in an [Extension] class, somewhere
            {
                // Groups public extension methods by the type of their first parameter (the
                // extended type) and by name, so overloads across classes share one group.
                var exts = from t in ass.GetExportedTypes().Where(t => t.IsPublic && t.GetCustomAttribute(ext, true) != null)
                           from m in t.GetMethods().Where(m => m.GetCustomAttribute(ext) != null)
                           group m by Key(m.GetParameters()[0].ParameterType, m.Name, 2);
                // find all combinations of [Extension] classes and public [Extension] methods, then group them into sets of the same extended name
                foreach (var method in exts)
                {
                    MethodInfo[] ms = method.ToArray();
                    // The stored key uses flags 0, not the 2 used for grouping; Find only locates
                    // these under flags 0.
                    string key = Key(ms[0].GetParameters()[0].ParameterType, ms[0].Name, 0);
                    if (!extensions.TryGetValue(key, out _))
                        extensions.Add(key, ms);
                }
            }
        }
    }
    /// <summary>
    /// Entry points that take a resolved MemberCache and argument structures from the workspace
    /// side, and hand back errors and converted results.
    /// </summary>
    static class Methods
    {
        /// <summary>
        /// Lists the string form of every ordinary and extension overload in the result value,
        /// ordinary ones first; always reports 1.
        /// </summary>
        public static int GetMethodDisplayForm(Workspace workspace, MethodStructs.GetMethodDisplayFormArgs args)
        {
            int result = 0;
            MemberCache cache = args.methods;

            List<string> fns = new List<string>(5); // a guesstimate. How many could there possibly be?
            if (cache.fns is not null) fns.AddRange(cache.fns.fns.Select(m => m.fn.ToString()));
            if (cache.extension_fns is not null) fns.AddRange(cache.extension_fns.fns.Select(m => m.fn.ToString()));
            LOCALP rslt = args.rslt(workspace);
            rslt.stringstopock(fns, fns.Count());
            result = 1;

            return result;
        }

        /// <summary>
        /// Reads a zero-terminated list of saved handles; a zero pointer or an empty list yields
        /// null rather than an empty array.
        /// </summary>
        private static Type[] GetTypeArray(IntPtr handles)
        {
            Type[] types = null;
            if (handles != IntPtr.Zero)
            {

                int count = 0;
                int j = 0;
                // The first pass only counts entries up to the first zero handle, so the array can
                // be sized before the handles are resolved.
                while (IntPtr.Zero != handles.ReadIntPtr(j))
                {
                    j++; count++;
                }
                if (count != 0)
                {
                    types = new Type[count];
                    for (int i = 0; i < count; i++)
                    {
                        // Each handle is resolved to the Type object saved under it.
                        types[i] = (Type)GCHANDLE.GetSavedObject(handles.ReadIntPtr(i));
                    }
                }
            }
            return types;
        }

        // -------------------------
        // Get match and parameters
        public static Error GetMatchAndArgs(Workspace workspace, MethodStructs.ExecuteMethodArgs args, MemberCache cache, out object[] Args, out ByRef[] ByRefs, out MethodBaseCache overload)
        {
            // FindMatch overwrites this error; it stays EDOMAIN only if an exception is thrown
            // before the call.
            Error err = Error.EDOMAIN;
            LOCALP arg = args.args(workspace);
            Args = null;
            overload = null;
            ByRefs = null;

            try
            {
                Type[] types = GetTypeArray(args.types);
                Type[] casts = GetTypeArray(args.casts);
                // The optional types list narrows the choice of overload, and err reports whether
                // one was found.
                overload = A.FindMatch(cache, arg, types, out err);
                // find the right method signature, maybe it's a property or a setter
                if (err == Error.ENONE)
                {
                    // Arguments are converted only for a matched overload; ByRefs receives holders
                    // for arguments whose values must be copied back after the call.
                    Args = Arguments.Convert(overload, casts, args.id, arg, out ByRefs);
                }
            }
            catch (Exception ex)
            {
                // An exception from matching or conversion becomes the returned error, and Args
                // may be left null.
                err = Exceptions.Utils.ReturnException(workspace, ex);
            }
            // The argument value is released on every path, after any exception has been handled.
            arg.release();
            return err;
        }

        /// <summary>
        /// Matches against the member cache carried in args itself.
        /// </summary>
        public static Error GetMatchAndArgs(Workspace workspace, MethodStructs.ExecuteMethodArgs args, out object[] Args, out ByRef[] ByRefs, out MethodBaseCache overload)
        {
            return GetMatchAndArgs(workspace, args, args.methods, out Args, out ByRefs, out overload);
        }


        /// <summary>
        /// With an instance, reflection runs the constructor on that existing object; otherwise a
        /// new object is created. The return value is always ENONE.
        /// </summary>
        private static int CallConstructor(MethodBaseCache overload, object inst, object[] Args, out object result)
        {
            Error err = Error.ENONE;
            result = null;
            if (inst != null)
            {
                result = ((ConstructorInfo)overload.fn).Invoke(inst, Args);
            }
            else
            {
                result = ((ConstructorInfo)overload.fn).Invoke(Args);
            }
            return (int)err;
        }


        /// <summary>
        /// Exceptions from the call are not rethrown; the error code comes back, and result holds
        /// the object supplied by GetReturnableException.
        /// </summary>
        internal static Error InvokeMatch(Workspace workspace, MethodBaseCache overload, object o, object[] Args, ByRef[] ByRefs, out object result)
        {

            Error err = Error.ENONE;
            result = null;

            try
            {
                if (overload.fn.MemberType == MemberTypes.Constructor)
                {
                    CallConstructor(overload, o, Args, out result);
                }
                else
                {
                    // Reflection writes ref and out values back into Args, which is what the copy
                    // below relies on; constructors get no such copy.
                    result = overload.fn.Invoke(o, Args);

                    // Important: for value indexer/list types used to avoid "By value" semantics, we must assign back to args values because of the boxing at invocation time
                    if (ByRefs != null)
                        for (int i = 0; i < Args.Length; i++) if (ByRefs[i] != null) ByRefs[i].Value = Args[i];
                }
                err = Error.ENONE;
            }
            catch (Exception ex)
            {
                // Item1 is the error code and Item2 the object returned as result.
                var x = Exceptions.Utils.GetReturnableException(ex);

                err = x.Item1;        // set as as the appropriate error
                result = x.Item2; // return exception object as result
            }
            return err; // return code is error
        }

        // Execute (invoke) a method, returning result as an APL object
        public static Error ExecuteMethod(Workspace workspace, MethodStructs.ExecuteMethodArgs args)
        {
            // Sets args.error to the same code it returns.
            Error err;

            LOCALP adj_rslt = new LOCALP(workspace);
            MemberCache cache = args.methods;
            LOCALP arg = args.args(workspace);
            object result = null;

            // Read before matching, because it is a property of the whole cache rather than of the
            // chosen overload.
            bool force_result_as_namespace = cache.force_as_object; // return Namespace wrapper

            err = GetMatchAndArgs(workspace, args, out object[] Args, out ByRef[] ByRefs, out MethodBaseCache overload);

            if (err == Error.ENONE)
            {
                err = InvokeMatch(workspace, overload, args.id, Args, ByRefs, out result);

                // EEXCEPTION means result holds the exception thrown by the invoked member, which
                // is handed to the workspace here.
                if (err == Error.EEXCEPTION)
                {
                    err = Exceptions.Utils.SetException(workspace, (Exception)result);
                }
                else if (err == Error.ENONE) // convert a successfully obtained result
                {
                    try
                    {
                        if (force_result_as_namespace) // result is returned as an object, typically interface result or element of array
                        {
                            // An interface result type is passed along so the wrapper can expose
                            // that interface; otherwise no type hint is given.
                            Type FromValue = (overload.ResultType is not null && overload.ResultType.IsInterface) ? overload.ResultType : null;
                            arg.objtonamespace(result, FromValue); // convert value to a Namespace wrapper
                        }
                        else if (overload.ResultType is not null) // unknown is OK
                        {
                            // The runtime type of a non-null result is preferred over the declared
                            // one. A void method has a null ResultType and so leaves no converted
                            // value.
                            arg.objtopock(result, result != null ? result.GetType() : overload.ResultType);
                        }
                    }
                    catch (Exception ex)
                    {
                        // may well fail if we can't return the required type...
                        err = Exceptions.Utils.ReturnException(workspace, ex);
                    }
                }
            }
            adj_rslt.Cutp();
            args.error = (int)err;
            return err;
        }

        /// <summary>
        /// Type.FilterName matches on the member name, and every match is cast to MethodInfo in the
        /// same order.
        /// </summary>
        internal static MethodInfo[] FindMethods(Type t, BindingFlags binding, string name)
        {
            MemberInfo[] minfo = t.FindMembers(MemberTypes.Method, binding, Type.FilterName, name);
            MethodInfo[] minfos = new MethodInfo[minfo.Length];
            for (int i = 0; i < minfo.Length; i++)
            {
                minfos[i] = (MethodInfo)minfo[i];
            }
            return minfos;
        }

        internal static MethodInfo[] GetConversionOps(string which, Type t, Type target)
        {
            MethodInfo[] ops = FindMethods(t,
                                           BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public,
                                           which);
            // Only operators whose return type is exactly target are kept.
            ops = ops.Where(fn => fn.ReturnType.Equals(target)).ToArray();
            return ops;
        }


        /// <summary>
        /// Returns null when t declares no op_Explicit producing target.
        /// </summary>
        internal static MemberCache GetOpExplicits(Type t, Type target)
        {
            MemberCache impl = null;
            MethodInfo[] ops = GetConversionOps("op_Explicit", t, target);
            if (ops.Length != 0)
            {
                impl = MemberCache.MemberCacheForMethods(ops, false);
            }
            return impl;
        }

        /// <summary>
        /// Passes t as both source and target, so only implicit operators declared on t that return
        /// t itself are found.
        /// </summary>
        internal static MemberCache GetOpImplicits(Type t)
        {
            MemberCache impl = null;
            MethodInfo[] ops = GetConversionOps("op_Implicit", t, t);
            if (ops.Length != 0)
            {
                impl = MemberCache.MemberCacheForMethods(ops, false);
            }
            return impl;
        }
    }
}
