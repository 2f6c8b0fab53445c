/*
 * Converts between workspace values and .NET decimal, for both scalars and arrays. Matching rates
 * APLDECF_BID data as EXACT and the other listed element types as CAST. Writing back stores an
 * array as APLDECF_BID element by element, or a scalar through decimaltopock.
 */
using System;

namespace Telsalin.CoreBridge
{
    internal class DecimalConverter : WorkspaceConverter<decimal>
    {
        internal override bool CanConvertToType(LOCALP args, int[] index, Type t, out WEIGHT weight)
        {
            weight = WEIGHT.NONE;
            int rank = t.IsArray ? t.GetArrayRank() : 0;
            POCKET p = args.get_p_at(index);

            // Only an array value whose rank equals t's rank can match, so a scalar target (rank
            // 0) needs a rank-0 value. Every other case keeps NONE but still returns true, so
            // CanConvertToType does not retry with the object converter.
            if (p.isarray && p.rank == rank) {
                switch (p.eltype) {
                    case ELTYPE.APLLONG:
                    case ELTYPE.APLINTG:
                    case ELTYPE.APLBOOL:
                    case ELTYPE.APLSINT:
                    case ELTYPE.APLDOUB:
                    case ELTYPE.APLWCHAR8:
                        weight = WEIGHT.CAST;
                        break;
                    case ELTYPE.APLDECF_BID:
                        weight = WEIGHT.EXACT;
                        break;
                    default:
                        break;
                }
            }
            return true;
        }

        internal override bool ConvertToType(LOCALP args, int[] index, Type t, out object obj)
        {
            // Reads element 0, so a scalar target takes the value's first item.
            obj = args.get_p_at(index).GetDecimal(0);
            return true;
        }

        internal override bool ConvertToTypeArray(LOCALP args, int[] index, Type t, out object obj)
        {
            ObjectConverter.ConvertToTypedArray<decimal>(args, index, out obj, (p, i) => p.GetDecimal(i));
            return true;
        }

        internal override void ConvertToPocket(LOCALP args, int[] index, Type t, object obj)
        {
            if (t.IsArray) {
                Array a = (Array)obj;
                // The array is created with the source's shape before get_p_at(index) is read for
                // each element.
                args.mkarray(ELTYPE.APLDECF_BID, a.GetShape(), index);
                int j = 0;
                // foreach enumerates a multi-dimensional array in row-major order, and j is the
                // matching flat element position.
                foreach (var o in a) {
                    args.workspace.setDecimal(args.get_p_at(index).ptr_, j, (decimal)o);
                    j++;
                }
            }
            else {
                args.decimaltopock((decimal)obj, index);
            }
        }
    }
}
