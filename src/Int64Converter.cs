/*
 * Converts between interpreter numbers and Int64 values or arrays, also accepting floating-point
 * arrays at a lower weight.
 */
using System;

namespace Telsalin.CoreBridge
{
    class Int64Converter : WorkspaceConverter<Int64>
    {
        internal override bool CanConvertToType(LOCALP args, int[] index, Type t, out WEIGHT weight)
        {
            weight = WEIGHT.NONE;
            POCKET s = args.get_p_at(index);
            var rank = t.IsArray ? t.GetArrayRank() : 0;
            // The rank check is repeated here so the floating-point fallback below also requires
            // matching rank; a scalar target needs rank 0.
            if (s.isarray && rank == s.rank)
            {
                NumericConverter.CanConvertToNumber(args, index, ELTYPE.APLLONG, t, out weight);
                // Double and decimal-float sources, which integer weighting rejects, are accepted
                // as CAST.
                if (weight == WEIGHT.NONE)
                {
                    switch (s.eltype)
                    {
                        case ELTYPE.APLDOUB: weight = WEIGHT.CAST; break;
                        case ELTYPE.APLDECF_BID: weight = WEIGHT.CAST; break;
                    }
                }
            }
            return true;
        }
        internal override bool ConvertToType(LOCALP args, int[] index, Type t, out object obj)
        {
            POCKET s = args.get_p_at(index);
            // putarray fills a buffer as long as the pocket, and its first value is returned.
            Int64[] rslt = new Int64[s.bound];
            s.putarray(rslt);
            obj = rslt[0];
            return true;
        }
        internal override bool ConvertToTypeArray(LOCALP args, int[] index, Type t, out object obj)
        {
            return NumericConverter.ConvertToArray<Int64>(args, index, out obj);
        }

        /// <summary>
        /// Scalars must arrive as a boxed Int64; arrays are copied back whole.
        /// </summary>
        internal override void ConvertToPocket(LOCALP args, int[] index, Type t, object obj)
        {
            if (t.IsArray)
            {
                args.getarray((Array)obj, index);
            }
            else args.int64topock((Int64)obj, index);
        }
    }
}
