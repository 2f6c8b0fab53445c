/*
 * Converts between interpreter numbers and SByte values or SByte arrays.
 */
using System;

namespace Telsalin.CoreBridge
{
    class SByteConverter : WorkspaceConverter<SByte>
    {
        internal override bool CanConvertToType(LOCALP args, int[] index, Type t, out WEIGHT weight)
        {
            // Scored against APLSINT, so only an APLSINT source is EXACT.
            return NumericConverter.CanConvertToNumber(args, index, ELTYPE.APLSINT, t, out weight);
        }
        internal override bool ConvertToType(LOCALP args, int[] index, Type t, out object obj)
        {
            // Convert.ToSByte throws OverflowException outside -128 to 127.
            obj = Convert.ToSByte(args.GetNumber(index));
            return true;
        }
        internal override bool ConvertToTypeArray(LOCALP args, int[] index, Type t, out object obj)
        {
            return NumericConverter.ConvertToArray<SByte>(args, index, out obj);
        }

        /// <summary>
        /// Scalar results are written back widened to Int32.
        /// </summary>
        internal override void ConvertToPocket(LOCALP args, int[] index, Type t, object obj)
        {
            NumericConverter.ConvertToPocket(args, index, t, obj);
        }
    }
}
