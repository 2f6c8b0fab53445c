/*
 * Accepts any requested type at LOCALP weight and converts by wrapping the pocket at index in a
 * newly allocated, owned LOCALP register.
 */
using System;

namespace Telsalin.CoreBridge
{
    // LOCALP_H
    internal class LOCALPConverter : WorkspaceConverter<LOCALP>
    {
        internal override bool CanConvertToType(LOCALP args, int[] index, Type t, out WEIGHT weight)
        {
            weight = WEIGHT.LOCALP;
            return true;
        }
        internal override bool ConvertToType(LOCALP args, int[] index, Type t, out object obj)
        {
            obj = new LOCALP(args, index);
            return true;
        }
    }
}
