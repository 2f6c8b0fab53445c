/*
 * Reflection helpers for the interpreter, which hands over assembly lists, objects and types as GC
 * handle pointers. Name lookups search a `List<Assembly>` held behind a handle: exact names are
 * tried first, then generic types matched by name without their backtick arity. Results go back in
 * one of two ways: as strings, arrays and objects written through LOCALP, or as new GC handles
 * written into pointers the caller supplies. Member and constructor lookups go through
 * MemberCache. Most entry points catch exceptions and return 0, false, null or an error code
 * instead.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace Telsalin.CoreBridge
{

    static class Types
    {
        /// <summary>
        /// Generic types only: if the generic definition is still an unfinished TypeBuilder,
        /// CreateType finishes it and the closed type is rebuilt from the same arguments. Every
        /// other type is returned unchanged.
        /// </summary>
        public static Type CreateIfGeneric(Type t)
        {
            if (t.IsGenericType)
            {
                var type_def = t.GetGenericTypeDefinition();
                if (type_def is System.Reflection.Emit.TypeBuilder) {
                    type_def = ((System.Reflection.Emit.TypeBuilder)type_def).CreateType();
                    t = type_def.MakeGenericType(t.GetGenericArguments());
                }
            }
            return t;
        }
        /// <summary>
        /// Returns the next dotted segment after the prefix, trying each using in order; the first
        /// match wins. Example: using "System", prefix "Coll", so search_prefix is "System.Coll"
        /// and n is 7. "System.Collections.Generic.List`1" becomes "Collections". With prefix
        /// "Collections.Generic.Li", n is 27 and the result is "List`1", shortened to "List".
        /// Nested types are skipped.
        /// </summary>
        private static string GetAutoCompleteText(Type t, String[] usings, string prefix)
        {
            if (t.IsNested) return null;
            var type_name = t.FullName;
            foreach(var use in usings) {
                var search_prefix = use.Length == 0 ? prefix : use + "." + prefix;
                var n = search_prefix.LastIndexOf('.') + 1;
                if (type_name.StartsWith(search_prefix))
                {
                    type_name = type_name.Substring(n);
                    var ix = type_name.IndexOf('.');
                    if (ix > -1) type_name = type_name.Remove(ix);
                    if (t.IsGenericType)
                    {
                        ix = type_name.IndexOf('`');
                        if (ix > -1) type_name = type_name.Substring(0, ix);
                    }
                    return type_name;
                }
            }
            return null;
        }
        public static int SenseSearch(Workspace workspace, IntPtr ac, IntPtr lp, string qusing, string sp)
        {
            int n = 0;
            try {
                var assemblies = (List<Assembly>)GCHANDLE.Object(ac);
                // Usings arrive as one string separated by double-quote characters. An empty entry
                // means the prefix is matched on its own.
                var usings = qusing.Split('"');
                // The query is lazy, so each Count() and the write to LOCALP run it again. Any
                // exception, including from an assembly whose types cannot be listed, leaves n at
                // 0.
                var res = assemblies
                    .SelectMany(a => a.GetExportedTypes())
                    .Select(t => GetAutoCompleteText(t, usings, sp))
                    .Where(s => !string.IsNullOrEmpty(s))
                    .Distinct()
                    .OrderBy(s => s).AsEnumerable()
                    ;

                new LOCALP(workspace, lp).stringstopock(res, res.Count());
                n = res.Count();
            }
            catch (Exception) { }
            return n;
        }

        /// <summary>
        /// Drops special-name fields, methods and properties, such as property accessors and
        /// operator methods. Events and all other member kinds are always kept.
        /// </summary>
        static bool IsValidMember (MemberInfo m, string sp)
        {
            var b = false;
            switch(m.MemberType) {
                case MemberTypes.Field:
                    b = ((FieldInfo)m).IsSpecialName;
                    break;
                case MemberTypes.Method:
                    b = ((MethodInfo)m).IsSpecialName;
                    break;
                case MemberTypes.Property:
                    b = ((PropertyInfo)m).IsSpecialName;
                    break;
            }

            return !b;
        }
        /// <summary>
        /// Bit 8 of classes selects methods, bit 4 selects fields and properties, and bit 256
        /// selects events. Public statics, including inherited ones, are always searched; instance
        /// members are searched only when an object is present, non-public ones only with NonPublic
        /// set.
        /// </summary>
        public static int GetMembers(Workspace workspace, IntPtr handle, IntPtr type, IntPtr lp, int classes, int NonPublic, string sp)
        {
            var ot = GCHANDLE.GetObjectAndType(handle, type);
            var flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy;
            var mtypes = default(MemberTypes);
            if (0 != (classes & 8)) mtypes |= MemberTypes.Method;
            if (0 != (classes & 4)) mtypes |= MemberTypes.Field | MemberTypes.Property;
            if (0 != (classes & 256)) mtypes |= MemberTypes.Event;
            if (null != ot.Item1)
                flags |= BindingFlags.Instance;
            if (0 != NonPublic)
                flags |= BindingFlags.NonPublic;
            var res = ot.Item2
                .FindMembers(mtypes, flags, Type.FilterName, sp + "*")
                .Where(m => IsValidMember(m, sp))
                .Select(m => m.Name)
                .Distinct()
                .OrderBy(s => s)
                .AsEnumerable()
                ;
            new LOCALP(workspace, lp).stringstopock(res, res.Count());
            return res.Count();
        }
        /// <summary>
        /// True when any exported type's full name starts with name plus a dot. For example,
        /// "System.Collections" matches through "System.Collections.Generic.List`1". An assembly
        /// that throws while listing its types is skipped, not treated as a failure.
        /// </summary>
        public static bool IsNamespace(Workspace workspace, IntPtr ac, string name)
        {
            var assemblies = (List<Assembly>)GCHANDLE.Object(ac);
            var ns_name = name + ".";
            foreach (var a in assemblies) {
                try {
                    var types = a.GetExportedTypes().Where(t => t.FullName.StartsWith(ns_name));
                    if (types.Count() != 0) return true;
                } catch { }
            }
            return false;
        }
        /// <summary>
        /// The name passed in ends with a backtick. "System.Collections.Generic.List`" matches
        /// "System.Collections.Generic.List`1" because the split gives "1", which is all digits. A
        /// nested type such as "Dictionary`2+Enumerator" fails, because its tail holds more than
        /// digits.
        /// </summary>
        public static bool HasGenericName (Type type, string name)
        {
            if (!(type.FullName.StartsWith(name))) return false;
            var s = type.FullName.Split('`');
            if (s.Length != 2) return false;
            return (s[1].All(char.IsDigit));
        }
        public static Type IsGenericType (List<Assembly> assemblies, string name)
        {

            var g_name = name + "`";
            foreach (var a in assemblies) {
                // Any arity is accepted, so the first match found is returned. For a name like
                // Action, that may be any of its generic forms.
                var found = a.GetExportedTypes().Where(t => HasGenericName(t, g_name));
                if (found.Count() > 0)
                    return found.First();
            }
            return null;
        }
        /// <summary>
        /// The exact name is tried in every assembly before the generic fallback. Any exception
        /// makes the result null.
        /// </summary>
        public static Type IsType(List<Assembly> assemblies, string name)
        {
            try {
                foreach (var a in assemblies) {
                    var type = a.GetType(name);
                    if (null != type)
                        return type;
                }
                return IsGenericType(assemblies, name);
            } catch {
            }
            return null;
        }

        public static Type GetTypeOf (IntPtr ac, string name)
        {
            var assemblies = (List<Assembly>)GCHANDLE.Object(ac);
            return IsType(assemblies, name);
        }
        /// <summary>
        /// On success, a handle to the type is written into the caller's pointer and 1 is returned;
        /// otherwise 0 is returned.
        /// </summary>
        public static int IsType(Workspace workspace, IntPtr ac, string name, IntPtr handle)
        {
            var type = GetTypeOf(ac, name);
            if (null != type)
            {
                GCHANDLE.CreateIn(type, handle);
                return 1;
            }
            return 0;
        }
        static void ClearPtr(IntPtr ptr) { if (IntPtr.Zero != ptr) Marshal.WriteIntPtr(ptr, IntPtr.Zero); }
        /// <summary>
        /// Cached under the fixed key ":.ctor:". GetConstructors() with no arguments returns only
        /// public instance constructors.
        /// </summary>
        internal static MemberCache GetConstructors (Type t)
        {
            return MemberCache.Find(t, ":.ctor:",
                    (Type a, object o, string n) => {
                        return a.GetConstructors();
                });
        }
        public static IntPtr GetConstructors(Workspace workspace, IntPtr type, IntPtr flags)
        {
            // The cached result is wrapped in a new GC handle for the interpreter.
            var MyType = (Type)GCHANDLE.Object(type);
            return GCHANDLE.Create(GetConstructors(MyType));
        }

        /// <summary>
        /// Matches the exact name, since no wildcard is used. With an object, public static and
        /// instance members are found. Without one, public statics are found, including those
        /// inherited through FlattenHierarchy. Events are not searched.
        /// </summary>
        public static MemberInfo[] FindMembers (Type type, object obj, string name)
        {
            var flags = BindingFlags.Static | BindingFlags.Public;
            if (null != obj) {
                flags |= BindingFlags.Instance;
            } else {
                flags |= BindingFlags.FlattenHierarchy;
            }
            return type.FindMembers(MemberTypes.Field | MemberTypes.Method | MemberTypes.Property, flags, Type.FilterName, name);
        }

        public static int IsMember(Workspace workspace, IntPtr handle, IntPtr type, string name, IntPtr p_fsyn, IntPtr p_list, int iflags)
        {
            var p_class = 0;
            try {
                // Both outputs are cleared first, so every path that fails leaves zero or null in
                // them.
                ClearPtr(p_list);
                p_fsyn.WriteInt32(0);
                var ot = GCHANDLE.GetObjectAndType(handle, type);
                var myi = MemberCache.Find(ot.Item2, ot.Item1, name, iflags, FindMembers);
                if (null != myi) {
                    GCHANDLE.CreateIn(myi, p_list);
                    p_fsyn.WriteInt32((int)myi.MemberSyntax);
                    p_class = myi.MemberClass;
                }
                else
                {
                    // This branch runs only when no member matches. A public nested type of that
                    // name is returned as class 10.
                    var nested = ot.Item2.GetNestedType(name);
                    if (null != nested)
                    {
                        GCHANDLE.CreateIn(nested, p_list);
                        p_class = 10;
                    }
                }
            } catch (Exception){
                p_class = 0;
            }
            return p_class;
        }

        /// <summary>
        /// Searches only when a handle is given, and then only public instance events. The result
        /// is 1 when MemberCache.Find returns an event entry; the cache key is the one IsMember
        /// uses, so a field or method cached under the name is no event.
        /// </summary>
        internal static int NameIsEvent (Workspace workspace, IntPtr handle, IntPtr type, string event_name)
        {
            MemberCache mm = null;
            if (IntPtr.Zero != handle) {
                mm = MemberCache.Find(GCHANDLE.GetObjectAndType(handle, type).Item2, event_name,
                    (Type t, object o, string n) =>
                        t.FindMembers(MemberTypes.Event, BindingFlags.Instance | BindingFlags.Public, Type.FilterName, n)
                );
            }
            return (null != mm && null != mm.event_info ? 1 : 0);
        }

       internal static int GetClassTree (Workspace workspace, IntPtr obj, IntPtr type, IntPtr plp)
        {
            var reply = Error.ENONE;
            try
            {
                var (MyObj, t) = GCHANDLE.GetObjectAndType(obj, type);
                int depth = 0;
                // Two passes over the base chain: the first counts, the second fills types from
                // the given type up to Object. For string this gives depth 2 (String, Object); an
                // interface has no base type, so its depth is 1.
                for (var someType = t; null != someType; someType = someType.BaseType)
                    ++depth;
                var types = new Type[depth];
                {
                    int ix = 0;
                    for (var someType = t; null != someType; someType = someType.BaseType)
                        types[ix++] = someType;
                }
                var lp = new LOCALP(workspace, plp);
                lp.mkarray(ELTYPE.APLPNTR, depth);
                for (var i = 0; i < depth; i++)
                {
                    // Each row holds the type at index 0 and its interfaces from 1 on.
                    // GetInterfaces includes inherited interfaces, so a base's interfaces appear
                    // again in each derived row.
                    var InterfaceTypes = types[i].GetInterfaces();
                    lp.mkarray(ELTYPE.APLPNTR, 1 + InterfaceTypes.Length, i);
                    lp.objtopock(types[i], null, 0, i);
                    {
                        int ix = 0;
                        foreach (var it in InterfaceTypes)
                            lp.objtopock(it, null, ++ix, i);
                    }
                }
            }
            catch (Exception)
            {
                reply = Error.EDOMAIN;
            }
            return (int)reply;
        }

        internal static (string, System.Type) ResolveType(Telsalin.CoreBridge.Export.Reporter reporter,
            System.Reflection.Assembly[] assemblies, string[] Using, string partial)
        {
            System.Type f = null;
            if (!String.IsNullOrEmpty(partial)) {
                foreach(var u in Using) {
                    // A using entry may be written as "namespace,assembly"; only the namespace
                    // part is used. An empty namespace leaves partial unqualified.
                    string[] ns_asm = u.Split(",");
                    var ns = ns_asm.Length == 0 ? u : ns_asm[0];
                    var n = ns + (ns.Length > 0 ? "." : "") + partial;
                    foreach (var a in assemblies) {
                        if (null != (f = a.GetType(n))) {
                            reporter.Info($"Type \"{partial}\" resolved to {n}");
                            return (n, f);
                        }
                    }
                }
            }
            // Fallback after the namespaces: Type.GetType accepts assembly-qualified names and
            // otherwise searches the calling assembly and the core library.
            if (null != (f = Type.GetType(partial))) {
                reporter.Info($"Type \"{partial}\" resolved to {partial}");
                return (partial, f);
            }
            reporter.Error($"Could not resolve Type \"{partial}\"");
            return (null, null);
        }
        internal static Telsalin.CoreBridge.ExportStructs.TypeFlags GetTypeFlags (Type t)
        {
            // A null type yields DOTNET_NONE. IsTypeDefinition is false for constructed generics,
            // arrays and similar types, and true for generic definitions and plain types.
            var flags = Telsalin.CoreBridge.ExportStructs.TypeFlags.DOTNET_NONE;
            if (t != null) {
                if (t.IsInterface)
                    flags |= Telsalin.CoreBridge.ExportStructs.TypeFlags.DOTNET_ISINTERFACE;
                if (t.IsSealed)
                    flags |= Telsalin.CoreBridge.ExportStructs.TypeFlags.DOTNET_ISSEALED;
                if (t.IsGenericType)
                    flags |= Telsalin.CoreBridge.ExportStructs.TypeFlags.DOTNET_ISGENERIC;
                if (t.IsTypeDefinition)
                    flags |= Telsalin.CoreBridge.ExportStructs.TypeFlags.DOTNET_ISTYPEDEF;
            }
            return flags;
        }
        /// <summary>
        /// Check if the specific name is a method defined by this type and not a special
        /// method (like a property getter/setter)
        /// </summary>
        /// <param name="t"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        internal static bool IsInterfaceMethod(Type t, string name)
        {
            var found = false;
            try {
                // GetMethod(name) considers public methods only. When overloads make the match
                // ambiguous, the name is still reported as found.
                var m = t.GetMethod(name);
                found = m != null;
            } catch (Exception x) {
                /* interfaces may contain properties with both
                 * getters and setters */
                if (x is AmbiguousMatchException)
                    found = true;
            }
            return found;
        }

        internal static int FindOverrideTargets (Type t, object ns, LOCALP fn)
        {
            return 1;
        }

        public static Type GetMyType (Workspace workspace, Type pType, List<Assembly> ass, string name)
        {
            Type MyType;
            // Given a parent type, only its public nested types are searched; otherwise the
            // assemblies are searched by full name.
            if (pType != null) {
                MyType = pType.GetNestedType(name);
            } else {
                MyType = IsType(ass, name);
            }
            return MyType;
        }

        public static Error GetGenericParameters(Workspace workspace, IntPtr type, IntPtr plp)
        {
            var reply = Error.ENONE;
            try {
                var lp = new LOCALP(workspace, plp);
                var MyType = (Type)GCHANDLE.Object(type);
                // A constructed type is converted to its definition so the declared parameter
                // names come back, such as TKey and TValue rather than the argument types. A
                // non-generic type throws at this point; the exception is recorded on the
                // workspace and EEXCEPTION is returned.
                if (!MyType.IsGenericTypeDefinition)
                    MyType = MyType.GetGenericTypeDefinition();
                lp.stringstopock(MyType.GetGenericArguments().Select(t => t.Name).ToArray());
            } catch (Exception x) {
                reply = Error.EEXCEPTION;
                Exceptions.Utils.SetException(workspace, x);
            }
            return reply;
        }

    }

}
