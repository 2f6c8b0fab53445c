/*
 * Converts interpreter values to .NET byte and back. CanConvertToType takes the weight from the
 * shared numeric check and clears it when the values fall outside 0 to 255. ConvertToType goes
 * through Int32 and rejects out-of-range values. Arrays use the generic numeric path, and
 * ConvertToPocket writes the result back.
 */
using System;

namespace Telsalin.CoreBridge
{
    internal class ByteConverter : WorkspaceConverter<byte>
    {
        internal override bool CanConvertToType(LOCALP args, int[] index, Type t, out WEIGHT weight)
        {
            NumericConverter.CanConvertToNumber(args, index, ELTYPE.APLINTG, t, out weight);
            // Every match needs a range check, because a byte holds only 0 to 255.
            if (weight != WEIGHT.NONE) // could be bad values
            {
                // Only ENONE, with Min below 0 or Max above 255 (for example 256), clears the
                // weight; ELENGTH or any other code keeps the numeric weight.
                switch ((Error)args.get_p_at(index).MinMax(out int Min, out int Max))
                {
                    case Error.ENONE:
                        if (Min < 0 || Max > 255) weight = WEIGHT.NONE;
                        break;
                    case Error.ELENGTH:
                        break;
                }
            }
            // The match result is carried by weight, not by the return value.
            return true;
        }
        internal override bool ConvertToType(LOCALP args, int[] index, Type t, out object obj)
        { // need to check the object is APLINTG, from 0 to 255
            obj = null;
            NumericConverter.ConvertTo_Int32(args, index, t, out object iobj);
            int i = (int)iobj;
            // For example 300 returns false and leaves obj null.
            if (i < 0 || i > 255)
                return false;
            obj = Convert.ToByte(i);
            return true;
        }

        internal override bool ConvertToTypeArray(LOCALP args, int[] index, Type t, out object obj)
        {
            return NumericConverter.ConvertToArray<byte>(args, index, out obj);
        }
        internal override void ConvertToPocket(LOCALP args, int[] index, Type t, object obj)
        {
            if (t.IsArray) {
                args.getarray((Array)obj, index);
                return;
            }
            // The byte is widened to a 64-bit integer for the pocket.
            args.int64topock((byte)obj, index);
        }
    }
}
