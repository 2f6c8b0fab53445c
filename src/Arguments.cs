/*
 * Chooses which overload from a cached method set to call, and builds its argument array. For each
 * candidate, FindMatch first closes open generic methods through InferGenericTypes. When explicit
 * types are given, it then requires exact parameter-type equality; otherwise it scores how well
 * each argument converts with GetOverloadWeight and keeps the best score. The member-level
 * FindMatch tries instance methods first and extension methods only when no instance match was
 * exact. Extension methods carry the target as a hidden first parameter, so every step skips one
 * parameter for them.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Telsalin.CoreBridge.SyncStructs;
namespace Telsalin.CoreBridge
{
    static partial class Arguments
    {
        /// <summary>
        /// Sums the weights of the individual arguments, and any argument weighted NONE rejects the
        /// whole overload. Workspace argument i is checked against mtypes[i + skip], because the
        /// workspace never supplies the extension target. An overload with no visible parameters
        /// scores EXACT.
        /// </summary>
        static WEIGHT GetOverloadWeight(System.Type[] mtypes, LOCALP lp, uint skip)
        {
            WEIGHT weight = WEIGHT.NONE;
            if ((mtypes.Length - skip) == 0) return WEIGHT.EXACT;
            for (int i = 0; i < (mtypes.Length - skip); i++)
            {
                WEIGHT candidate = Converters.CanConvertToType(lp, i, mtypes[i + skip]);
                if (candidate == WEIGHT.NONE) return candidate;
                weight = weight + (int)candidate;
            }
            return weight;
        }
        /// <summary>
        /// Returns m unchanged when it is not an open generic. It returns null when the argument
        /// count differs or MakeGenericMethod rejects the inferred types. Each generic parameter is
        /// taken from the first parameter declared directly as that parameter. A generic that
        /// appears only inside another type, such as List&lt;T&gt;, is never inferred.
        /// </summary>
        internal static MethodBaseCache InferGenericTypes(MethodBaseCache m, System.Type[] types, LOCALP args)
        {
            if (m == null || !m.fn.ContainsGenericParameters) return m;
            MethodBaseCache nfn = null; // a generic method after inference.

            uint skip = m.methodFlags.HasFlag(MethodFlags.SYNC_METHOD_EXTENSION) ? (uint)1 : (uint)0;
            long m_bound = m.pTypes.Length - skip;
            // Counts the explicit types when they are given, otherwise the length of the argument
            // vector, which is zero when there are no arguments.
            long args_bound = types == null ? (args.p == null ? 0 : args.p.bound) : types.Length;
            if (args_bound == m_bound)
            {
                System.Type[] generics = m.fn.GetGenericArguments(); // We'll look for these
                System.Type[] genericTypes = new Type[generics.Length];
                for (long i = 0; i < m_bound; i++)
                {
                    if (m.pTypes[i + skip].IsGenericMethodParameter)
                    {
                        long pos = System.Array.IndexOf(generics, m.pTypes[i + skip]);
                        if (pos >= 0 && genericTypes[pos] == null) // not already inferred
                        {
                            System.Type candidate;
                            if (types == null)
                            {
                                POCKET p = args.get_p_at(new int[] { (int)i });
                                // Non-object items such as numbers or characters, and null
                                // objects, have no runtime type, so this generic stays unset.
                                if (!p.isobject) continue;
                                Object o = p.GetInnerObject();
                                if (o == null) continue;
                                candidate = o.GetType();
                            }
                            else
                            {
                                candidate = types[i];
                            }
                            genericTypes[pos] = candidate;
                        }
                    }
                }
                // MakeGenericMethod throws on a null entry or on a type that violates a
                // constraint. The exception is swallowed, so nfn stays null and the caller counts
                // a generics error.
                try
                {
                    MethodInfo TFN = (MethodInfo)m.fn;
                    TFN = TFN.MakeGenericMethod(genericTypes);
                    nfn = MethodCache.new_cache(new MemberInfo[] { TFN }, m.methodFlags, MemberCache.GetMemberResultType).fns[0];
                }
                catch (Exception) { }
                // nfn now holds the method we want.
            }
            return nfn;
        }
        /// <summary>
        /// err is ELENGTH while no overload has a matching argument count, EDOMAIN once one does
        /// but cannot be converted, and ENONE on a match. generics_error is cleared by any
        /// non-generic candidate or by a match. If it is still set at the end, err is forced back
        /// to ELENGTH.
        /// </summary>
        internal static MethodBaseCache FindMatch(MethodCache methods, LOCALP args, System.Type[] types, out Error err, out WEIGHT weight, out int generics_error)
        {
            // This function uses arguments, and compares them with the types of the members in methods.
            POCKET p = args.p;
            MethodBaseCache matched = null;     // The matched method or constructor
            err = Error.ELENGTH;                // overall return value
            generics_error = 1;
            weight = WEIGHT.NONE;
            // With explicit types, the first overload whose visible parameter types equal the
            // given types exactly wins, with weight EXACT. No conversion scoring is done on this
            // path.
            if (types != null)
            {
                long nargs = types.Length;
                // here, we have the types that the method should take.
                // for each of the method in methods.fns, we compare the types with the input.
                foreach (MethodBaseCache m_ in methods.fns)
                {
                    MethodBaseCache m = InferGenericTypes(m_, types, null);
                    if (m == null) continue;    // generics error
                    if (m == m_) generics_error = 0; // We haven't have this error, even if inferred was not possible
                    uint skip = (m.methodFlags.HasFlag(MethodFlags.SYNC_METHOD_EXTENSION) ? (uint)1 : (uint)0);
                    long m_nargs = m.pTypes.Length - skip;
                    if (m_nargs != nargs) continue;
                    matched = m;
                    for (int i = 0; i < (m.pTypes.Length - skip); i++)
                    {
                        if (!object.Equals(m.pTypes[i + skip], types[i]))
                        {
                            matched = null;
                            break;
                        }
                    }
                    if (matched != null)
                    {
                        weight = WEIGHT.EXACT;
                        break;
                    }
                }
            }
            else
            {
                foreach (MethodBaseCache m_ in methods.fns)
                {
                    MethodBaseCache m = InferGenericTypes(m_, null, args);
                    if (m == null) continue;    // generics error
                    if (m == m_) generics_error = 0; // We haven't have this error, even if inferred was not possible
                    long nargs = p==null?0:p.bound;
                    uint skip = (m.methodFlags.HasFlag(MethodFlags.SYNC_METHOD_EXTENSION) ? (uint)1 : (uint)0);
                    long m_nargs = m.pTypes.Length - skip;
                    if (m_nargs != nargs) continue;
                    err = Error.EDOMAIN;         // report EDOMAIN by default
                    // iterate over pTypes and compare argument types
                    WEIGHT candidate = GetOverloadWeight(m.pTypes, args, skip);
                    // The strict comparison keeps the earlier overload on ties. An overload
                    // weighted NONE can never be chosen, because weight starts at NONE.
                    if (weight < candidate) { weight = candidate; matched = m; }
                }
            }
            if (generics_error != 0) err = Error.ELENGTH;
            if (matched != null) { generics_error = 0; err = Error.ENONE; }
            return matched;
        }
        internal static MethodBaseCache FindMatch(MethodCache methods, LOCALP args, out Error err)
        {
            return FindMatch(methods, args, null, out err, out _, out _);
        }
        /// <summary>
        /// Extension methods are searched only when no instance overload was exact, and they win
        /// only with a strictly greater weight, so ties go to instance methods. generics_error
        /// reports the last search that ran.
        /// </summary>
        internal static MethodBaseCache FindMatch(MemberCache cache, LOCALP args, System.Type[] types, out Error err, out int generics_error)
        {
            err = Error.ELENGTH;
            WEIGHT instance_weight = WEIGHT.NONE;
            WEIGHT extension_weight = WEIGHT.NONE;
            Error instance_err;
            Error extension_err;
            MethodBaseCache instance_matched;
            MethodBaseCache extension_matched;
            MethodBaseCache final_matched = null;
            generics_error = 0;
            if (cache.fns != null)
            {
                instance_matched = Arguments.FindMatch(cache.fns, args, types, out instance_err, out instance_weight, out generics_error);
                err = instance_err;                     // By default, we return the error from finding instance methods
                final_matched = instance_matched;
            }
            if (instance_weight != WEIGHT.EXACT && cache.extension_fns != null)
            {
                extension_matched = Arguments.FindMatch(cache.extension_fns, args, types, out extension_err, out extension_weight, out generics_error);
                if (extension_weight > instance_weight)
                {
                    final_matched = extension_matched;
                }
            }
            if (final_matched != null) err = Error.ENONE;
            return final_matched;
        }

        /// <summary>
        /// Args also counts the hidden target. For an extension method, slot 0 holds target and
        /// workspace argument i fills slot i + 1. ByRefs is allocated only when some argument is a
        /// ByRef, so null means there is nothing to restore.
        /// </summary>
        internal static object[] Convert(MethodBaseCache method, System.Type[] Casts, object target, LOCALP lp, out ByRef[] ByRefs)
        {
            /* this fucntion takes arguments on the APL stack and converts them to input for TargetFn */
            ByRefs = null;            
            ByRef byref;
            int[] indices = new int[1];
            System.Type[] method_types = method.pTypes;
            int offset = method.methodFlags.HasFlag(MethodFlags.SYNC_METHOD_EXTENSION) ? 1 : 0;
            object[] Args = new object[method_types.Length];
            if (method.methodFlags.HasFlag(MethodFlags.SYNC_METHOD_EXTENSION)) Args[0] = target;
            for (int i = 0; i < method_types.Length - offset; i++)
            {
                indices[0] = i;
                Args[i + offset] = Converters.ConvertToTypeAndByRef(lp, indices, method_types[i + offset], out byref);
                if (byref != null)
                {
                    if (ByRefs == null) ByRefs = new ByRef[method_types.Length];
                    ByRefs[i + offset] = byref;
                }
            }
            return Args;
        }
    }
}
