/*
 * Converts between interpreter numbers and Int32 values or Int32 arrays.
 */
using System;

namespace Telsalin.CoreBridge
{
    class Int32Converter : WorkspaceConverter<Int32>
    {
        internal override bool CanConvertToType(LOCALP args, int[] index, Type t, out WEIGHT weight)
        {
            // Scored against APLLONG, so an APLLONG source counts as EXACT for Int32.
            return NumericConverter.CanConvertToNumber(args, index, ELTYPE.APLLONG, t, out weight);
        }
        internal override bool ConvertToType(LOCALP args, int[] index, Type t, out object obj)
        {
            return NumericConverter.ConvertTo_Int32(args, index, t, out obj);
        }
        internal override bool ConvertToTypeArray(LOCALP args, int[] index, Type t, out object obj)
        {
            return NumericConverter.ConvertToArray<Int32>(args, index, out obj);
        }
        /// <summary>
        /// Scalars are written back as Int32 through scalnum.
        /// </summary>
        internal override void ConvertToPocket(LOCALP args, int[] index, Type t, object obj)
        {
            NumericConverter.ConvertToPocket(args, index, t, obj);
        }
    }
}
