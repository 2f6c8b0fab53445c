/*
 * Converts between interpreter numbers and double values or double arrays.
 */
using System;

namespace Telsalin.CoreBridge
{
    class DoubleConverter : WorkspaceConverter<double>
    {
        internal override bool CanConvertToType(LOCALP args, int[] index, Type t, out WEIGHT weight)
        {
            return NumericConverter.CanConvertToNumber(args, index, ELTYPE.APLDOUB, t, out weight);
        }
        internal override bool ConvertToType(LOCALP args, int[] index, Type t, out object obj)
        {
            // The value from GetNumber is passed on unconverted.
            obj = args.GetNumber(index);
            return true;
        }

        internal override bool ConvertToTypeArray(LOCALP args, int[] index, Type t, out object obj)
        {
            return NumericConverter.ConvertToArray<double>(args, index, out obj);
        }

        /// <summary>
        /// A scalar must arrive as a boxed double; unboxing any other type throws
        /// InvalidCastException.
        /// </summary>
        internal override void ConvertToPocket(LOCALP args, int[] index, Type t, object obj)
        {
            if (t.IsArray)
            {
                args.getarray((Array)obj, index);
            }
            else args.doubletopock((double)obj, index);
        }
    }
}
