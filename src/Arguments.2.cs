using System;

namespace Telsalin.CoreBridge
{
    /// <summary>
    /// Utility class to find overload method that matches argument set 
    /// </summary>
    internal static class Arguments
    {
        /// <summary>
        /// Sums per-argument weights, skipping the leading extension-method target. Any argument
        /// scoring NONE disqualifies the overload. A method with no remaining parameters is an
        /// exact match.
        /// </summary>
        private static WEIGHT GetOverloadWeight(Type[] mtypes, LOCALP lp, uint skip)
        {
            WEIGHT total_weight = WEIGHT.NONE;

            if ((mtypes.Length - skip) == 0)
                return WEIGHT.EXACT;

            for (int j = 0; j < mtypes.Length - skip; j++)
            {
                WEIGHT current_weight = Converters.CanConvertToType(lp, j, mtypes[j + skip]);
                if (current_weight == WEIGHT.NONE)
                    return current_weight;

                total_weight += (int)current_weight;
            }
            return total_weight;
        }

        #region FindMatch
        internal static MethodBaseCache FindMatch(MethodCache methods, LOCALP args, Type[] types, out Error err, out WEIGHT weight)
        {
            POCKET pocket = args.p;
            MethodBaseCache bestmatch = null;
            // ELENGTH stands unless some overload has the right parameter count; EDOMAIN then
            // means counts matched but no arguments converted.
            err = Error.ELENGTH;
            weight = WEIGHT.NONE;

            // With explicit types, only an overload whose parameter types equal them exactly is
            // accepted; the first such wins.
            if (types != null)
            {
                long list_count = types.Length;

                foreach (var method in methods.fns)
                {
                    uint skip = (uint)(method.extension ? 1 : 0);
                    long parameter_count = method.pTypes.Length - skip;
                    if (parameter_count == list_count)
                    {
                        bestmatch = method;
                        for (int i = 0; i < method.pTypes.Length - skip; i++)
                        {
                            if (!method.pTypes[i + skip].Equals(types[i]))
                            {
                                bestmatch = null;
                                break;
                            }
                        }

                        if (bestmatch != null)
                        {
                            weight = WEIGHT.EXACT;
                            break;
                        }
                    }
                }
            }
            else
            {
                foreach (var method in methods.fns)
                {
                    long list_count = pocket == null ? 0 : pocket.bound;
                    uint skip = (uint)(method.extension ? 1 : 0);
                    long parameter_count = method.pTypes.Length - skip;
                    if (parameter_count == list_count)
                    {
                        err = Error.EDOMAIN;
                        WEIGHT overload_weight = GetOverloadWeight(method.pTypes, args, skip);
                        // Strictly greater, so on equal weights the earlier overload in fns is
                        // kept.
                        if (weight < overload_weight)
                        {
                            weight = overload_weight;
                            bestmatch = method;
                        }
                    }
                }
            }

            if (bestmatch != null)
                err = Error.ENONE;
            return bestmatch;
        }

        internal static MethodBaseCache FindMatch(MethodCache methods, LOCALP args, out Error err)
        {
            WEIGHT weight;
            return FindMatch(methods, args, null, out err, out weight);
        }
        #endregion

        internal static MethodBaseCache FindMatch(MemberCache cache, LOCALP args, Type[] types, out Error err)
        {
            err = Error.ELENGTH;
            WEIGHT weight = WEIGHT.NONE;
            WEIGHT extension_weight = WEIGHT.NONE;
            MethodBaseCache method = null;

            if (cache.fns != null)
            {
                method = FindMatch(cache.fns, args, types, out Error fn_err, out weight);
                err = fn_err;
            }

            // Extension methods are consulted only when no exact instance match was found, and
            // replace it only with a strictly higher weight.
            if (weight != WEIGHT.EXACT && cache.extension_fns != null)
            {
                MethodBaseCache extension_method = FindMatch(cache.extension_fns, args, types, out Error extension_err, out extension_weight);
                if (extension_weight > weight)
                    method = extension_method;
            }

            if (method != null)
                err = Error.ENONE;

            return method;
        }

        internal static Object[] Convert(MethodBaseCache method, Type[] Casts, Object target, LOCALP lp, out ByRef[] ByRefs)
        {
            ByRefs = null;
            ByRef byref;
            int[] index = new int[1];
            Type[] types = method.pTypes;

            uint skip = method.extension ? (uint)1 : 0;

            Object[] Args = new object[types.Length];

            if (method.extension)
                Args[0] = target;

            // Args is offset by skip because slot 0 holds the extension target, while ByRefs is
            // indexed by j, the interpreter argument position.
            for (int j = 0; j < types.Length - skip; j++)
            {
                index[0] = j;
                Args[j + skip] = Converters.ConvertToTypeAndByRef(lp, index, types[j + skip], out byref);
                if (byref != null)
                {
                    if (ByRefs == null)
                        ByRefs = new ByRef[types.Length];
                    ByRefs[j] = byref;
                }
            }
            return Args;
        }
    }
}
