/*
 * Shared numeric helpers for the converters: they score how well an interpreter array fits a
 * numeric target, read numbers into Int32 values or typed .NET arrays shaped like the source, and
 * write results back.
 */
using System;

namespace Telsalin.CoreBridge
{
    class NumericConverter
    {
        /// <summary>
        /// Only an array whose rank equals the target rank scores: the same element type is EXACT,
        /// booleans are INTS, and the integer types are INTS when their ELTYPE value is below the
        /// target's and CAST otherwise; every other type is NONE.
        /// </summary>
        static WEIGHT CanConvertToNumber(LOCALP args, int[] index, ELTYPE target, uint rank)
        {
            POCKET s = args.get_p_at(index);
            var rslt = WEIGHT.NONE;
            if (s.isarray && s.rank == rank)
            {
                if (s.eltype == target) rslt = WEIGHT.EXACT;
                else
                    switch (s.eltype)
                    {
                        case ELTYPE.APLBOOL: rslt = WEIGHT.INTS; break;
                        case ELTYPE.APLINTG:
                        case ELTYPE.APLSINT:
                        case ELTYPE.APLLONG:
                            if (s.eltype < target)
                                rslt = WEIGHT.INTS;
                            else rslt = WEIGHT.CAST;
                            break;
                    }

            }
            return rslt;
        }

        public static bool CanConvertToNumber(LOCALP args, int[] index, ELTYPE target, Type t, out WEIGHT weight)
        {
            // Always returns true; a NONE weight is what rejects the argument.
            weight = CanConvertToNumber(args, index, target, (uint)(t.IsArray ? t.GetArrayRank() : 0));
            return true;
        }
        public static bool ConvertTo_Int32(LOCALP args, int[] index, Type t, out object obj)
        {
            // Convert.ToInt32 throws OverflowException when the number lies outside the Int32
            // range.
            obj = Convert.ToInt32(args.GetNumber(index));
            return true;
        }

        public static bool ConvertToArray<T>(LOCALP args, int[] index, out object obj) where T : struct
        {
            POCKET s = args.get_p_at(index);
            // The new array takes the pocket's shape, so shape 2 3 gives a T[2,3], which putarray
            // then fills.
            var rslt = Array.CreateInstance(typeof(T), s.shape);
            s.putarray(rslt);
            obj = rslt;
            return true;
        }

        public static void scalnum(LOCALP args, int[] index, int val)
        {
            args.int32topock(val, index);
        }
        public static void scalnum(LOCALP args, int[] index, object obj)
        {
            scalnum(args, index, Convert.ToInt32(obj));
        }

        /// <summary>
        /// Scalars go back as Int32 through scalnum, so Int16 and SByte results are widened.
        /// </summary>
        public static void ConvertToPocket(LOCALP args, int[] index, Type t, object obj)
        {
            if (t.IsArray)
            {
                args.getarray((Array)obj, index);
            }
            else scalnum(args, index, obj);
        }
    }
}
