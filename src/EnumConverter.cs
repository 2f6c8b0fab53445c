/*
 * Converts interpreter values for enum parameters: object references go through the base
 * converter, and numbers become Int32 values.
 */
using System;

namespace Telsalin.CoreBridge
{
    class EnumConverter : ObjectConverter
    {
        internal override Type ConvertedType()
        {
            return typeof(Enum);
        }

        internal override bool CanConvertToType(LOCALP args, int[] index, Type t, out WEIGHT weight)
        {
            POCKET s = args.get_p_at(index);
            if (s.isobject)
                return base.CanConvertToType(args, index, t, out weight);
            // Numbers are scored as for Int64, and any match is lowered to CAST, so an enum never
            // scores EXACT.
            NumericConverter.CanConvertToNumber(args, index, ELTYPE.APLLONG, t, out weight);
            weight = weight != WEIGHT.NONE ? WEIGHT.CAST : WEIGHT.NONE;
            return true;
        }

        internal override bool ConvertToType(LOCALP args, int[] index, Type t, out object obj)
        {
            POCKET s = args.get_p_at(index);
            if (s.isobject)
                return base.ConvertToType(args, index, t, out obj);
            return NumericConverter.ConvertTo_Int32(args, index, t, out obj);
        }
    }
}
