/*
 * Converts between interpreter numbers and Int16 values or Int16 arrays.
 */
using System;

namespace Telsalin.CoreBridge
{
    class Int16Converter : WorkspaceConverter<Int16>
    {
        internal override bool CanConvertToType(LOCALP args, int[] index, Type t, out WEIGHT weight)
        {
            // Scored against APLINTG, so only an APLINTG source is EXACT.
            return NumericConverter.CanConvertToNumber(args, index, ELTYPE.APLINTG, t, out weight);
        }
        internal override bool ConvertToType(LOCALP args, int[] index, Type t, out object obj)
        {
            // Convert.ToInt16 throws OverflowException outside -32768 to 32767.
            obj = Convert.ToInt16(args.GetNumber(index));
            return true;
        }

        internal override bool ConvertToTypeArray(LOCALP args, int[] index, Type t, out object obj)
        {
            return NumericConverter.ConvertToArray<Int16>(args, index, out obj);
        }

        internal override void ConvertToPocket(LOCALP args, int[] index, Type t, object obj)
        {
            NumericConverter.ConvertToPocket(args, index, t, obj);
        }
    }
}
