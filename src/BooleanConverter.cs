/*
 * Converts between interpreter pockets and bool. CanConvertToType weighs a candidate parameter
 * type. ConvertToType goes through the Int32 conversion and keeps only 0 and 1. Arrays use the
 * generic numeric helpers in both directions.
 */
using System;

namespace Telsalin.CoreBridge
{
    internal class BooleanConverter : WorkspaceConverter<bool>
    {
        /// <summary>
        /// Always returns true, because the verdict travels in weight, and NONE means no match.
        /// </summary>
        internal override bool CanConvertToType(LOCALP args, int[] index, Type t, out WEIGHT weight)
        {
            weight = WEIGHT.NONE;
            POCKET desc = args.get_p_at(index);
            // A boolean scalar is an exact match; everything else goes through the general rank
            // and type rules.
            if (desc.isarray && desc.rank == 0 && desc.eltype == ELTYPE.APLBOOL)
            {
                weight = WEIGHT.EXACT;
            }
            else NumericConverter.CanConvertToNumber(args, index, ELTYPE.APLBOOL, t, out weight);
            return true;
        }
        internal override bool ConvertToType(LOCALP args, int[] index, Type t, out object obj)
        {
            obj = null;
            NumericConverter.ConvertTo_Int32(args, index, t, out object iobj);
            int i = (int)iobj;
            // Only 0 and 1 are accepted; for example 2 fails the conversion instead of becoming
            // true.
            if (i < 0 || i > 1)
                return false;
            obj = i == 1;
            return true;
        }

        internal override bool ConvertToTypeArray(LOCALP args, int[] index, Type t, out object obj)
        {
            return NumericConverter.ConvertToArray<bool>(args, index, out obj);
        }
        /// <summary>
        /// An array is handed whole to getarray. A scalar is stored as the number 1 for true or 0
        /// for false.
        /// </summary>
        internal override void ConvertToPocket(LOCALP args, int[] index, Type t, object obj)
        {
            if (t.IsArray) {
                args.getarray((Array)obj, index);
                return;
            }
            NumericConverter.scalnum(args, index, ((bool)obj) ? 1 : 0);
        }
    }
}
