/*
 * Picks the overload to call from a member cache by matching ordinary methods first and then
 * extension methods. An extension method replaces the ordinary choice only when its match weight
 * is strictly higher.
 */
using System;

namespace Telsalin.CoreBridge
{
    internal static partial class Arguments
    {
        internal static MethodBaseCache FindMatch(MemberCache cache, LOCALP args, Type[] types, out Error err)
        {
            // ELENGTH is what the caller gets when there are no ordinary methods and no extension
            // method matches.
            err = Error.ELENGTH;
            WEIGHT weight = WEIGHT.NONE;
            WEIGHT extension_weight = WEIGHT.NONE;
            MethodBaseCache method = null;

            if (cache.fns != null)
            {
                method = FindMatch(cache.fns, args, types, out err, out weight, out _);
            }

            // An exact ordinary match skips the extension search, and a tie keeps the ordinary
            // method.
            if (weight != WEIGHT.EXACT && cache.extension_fns != null)
            {
                MethodBaseCache extension_method = FindMatch(cache.extension_fns, args, types, out _, out extension_weight, out _);
                if (extension_weight > weight)
                    method = extension_method;
            }

            if (method != null)
                err = Error.ENONE;

            return method;
        }
    }
}
