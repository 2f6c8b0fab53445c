/*
 * Decides how well a workspace numeric value fits a .NET numeric or enum parameter, and converts
 * it in both directions. Each converter's CanConvertToType returns a WEIGHT built from the element
 * type and rank of the value at the index. ConvertToType or ConvertToTypeArray then builds the
 * .NET value. ConvertToPocket writes a .NET value back into the workspace at the same index. The
 * helpers in NumericConverter are shared by the Int32, Int16, SByte and enum converters. The
 * double and Int64 converters use their own scalar reads and writes.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Telsalin.CoreBridge
{
    /// <summary>
    /// Shared weighting and conversion helpers that work on the value found at a given index inside
    /// the argument list.
    /// </summary>
    internal class NumericConverter
    {

        /// <summary>
        /// A value qualifies only if it is an array whose rank equals the parameter's rank; any
        /// other element type (characters, for instance) stays NONE.
        /// </summary>
        static WEIGHT CanConvertToNumber(LOCALP args, int[] index, ELTYPE target, uint rank)
        {
            POCKET obj = args.get_p_at(index);
            WEIGHT weight = WEIGHT.NONE;
            if (obj.isarray && obj.rank == rank)
            {
                // A matching element type is EXACT; booleans and the three integer types get a
                // weaker grade.
                if (obj.eltype == target) weight = WEIGHT.EXACT; else
                {
                    switch (obj.eltype)
                    {
                        case ELTYPE.APLBOOL: weight = WEIGHT.INTS; break; // 0 & 1 are always them
                        case ELTYPE.APLINTG:
                        case ELTYPE.APLSINT:
                        case ELTYPE.APLLONG:
                            {
                                // The grade depends on where the element type sits in ELTYPE's
                                // order: a source ordered before the target counts as INTS, and
                                // one at or after it only as CAST.
                                if (obj.eltype < target)
                                    weight = WEIGHT.INTS;
                                else
                                    weight = WEIGHT.CAST;
                                break;
                            }
                    }
                }
            }
            return weight;
        }


        public static bool CanConvertToNumber(LOCALP args, int[] index, ELTYPE target, Type t, out WEIGHT weight)
        {
            // A parameter of type int[,] requires a rank-2 value, while a scalar parameter
            // requires rank 0. The answer is always true, and only the weight differs.
            weight = CanConvertToNumber(args, index, target, (uint)(t.IsArray ? t.GetArrayRank() : 0));
            return true;
        }

        public static bool ConvertTo_Int32(LOCALP args, int[] index, Type t, out object obj)
        {
            // Convert.ToInt32 rounds a fractional number to the nearest integer with ties to even
            // (2.5 gives 2, 3.5 gives 4), and throws OverflowException outside the Int32 range.
            obj = Convert.ToInt32(args.GetNumber(index));
            return true;
        }

        public static bool ConvertToArray<T>(LOCALP args, int[] index, out object obj) where T : struct
        {
            // could be an Array of required type of ... anything else!!
            POCKET objp = args.get_p_at(index);
            // The new array takes its shape from the workspace value, and putarray fills it from
            // that value.
            Array a = Array.CreateInstance(typeof(T), objp.shape);
            objp.putarray(a);
            obj = a;
            return true;
        }

        public static void scalnum(LOCALP args, int[] index, int val)
        {
            args.int32topock(val, index);
        }
        /// <summary>
        /// Any IConvertible value, enums included, is narrowed or widened to Int32 before it is
        /// written.
        /// </summary>
        public static void scalnum(LOCALP args, int[] index, object obj)
        {
            scalnum(args, index, Convert.ToInt32(obj));
        }

        /// <summary>
        /// Arrays are copied back whole, and everything else goes through the Int32 scalar path.
        /// </summary>
        public static void ConvertToPocket(LOCALP args, int[] index, Type t, object obj)
        {
            if (t.IsArray) {
                args.getarray((Array)obj, index);
                return;
            }
            scalnum(args, index, obj);
        }

    }

    /// <summary>
    /// Lets enum parameters accept either a wrapped object or an integer value.
    /// </summary>
    internal class EnumConverter : ObjectConverter
    {
        internal override Type ConvertedType() { return typeof(Enum); }

        internal override bool CanConvertToType(LOCALP args, int[] index, Type t, out WEIGHT weight)
        {
            POCKET obj = args.get_p_at(index);
            // Wrapped objects are weighted by the general object rules instead of as numbers.
            if (obj.isobject)
                return base.CanConvertToType(args, index, t, out weight);

            else
            {
                // Any numeric fit is downgraded to CAST, so an overload taking a real integer is
                // preferred over one taking an enum.
                NumericConverter.CanConvertToNumber(args, index, ELTYPE.APLLONG, t, out WEIGHT w);
                if (w != WEIGHT.NONE) w = WEIGHT.CAST;
                weight = w;
                return true;
            }
        }
        internal override bool ConvertToType(LOCALP args, int[] index, Type t, out object obj)
        {
            POCKET objp = args.get_p_at(index);
            if (objp.isobject)
                return base.ConvertToType(args, index, t, out obj);
            else
                return NumericConverter.ConvertTo_Int32(args, index, t, out obj);
        }
    }

    internal class DoubleConverter : WorkspaceConverter<double>
    {
        internal override bool CanConvertToType(LOCALP args, int[] index, Type t, out WEIGHT weight)
        {
            // Only a value already holding doubles is EXACT; integers and booleans rank lower.
            return NumericConverter.CanConvertToNumber(args, index, ELTYPE.APLDOUB, t, out weight);
        }

        internal override bool ConvertToType(LOCALP args, int[] index, Type t, out object obj)
        {
            // The number read from the workspace is returned as is, with no explicit cast to
            // double.
            obj = args.GetNumber(index);
            return true;
        }
        internal override bool ConvertToTypeArray(LOCALP args, int[] index, Type t, out object obj)
        {
            return NumericConverter.ConvertToArray<double>(args, index, out obj);
        }

        internal override void ConvertToPocket(LOCALP args, int[] index, Type t, object obj)
        {
            if (t.IsArray) {
                args.getarray((Array)obj, index);
                return;
            }
            // The unboxing cast requires obj to be a boxed double; a boxed value of any other type
            // throws InvalidCastException.
            args.doubletopock((double)obj, index);
        }
    }

    internal class Int64Converter : WorkspaceConverter<Int64>
    {
        internal override bool CanConvertToType(LOCALP args, int[] index, Type t, out WEIGHT weight)
        {
            weight = WEIGHT.NONE;
            POCKET objp = args.get_p_at(index);
            // The rank is checked here as well, so a value of the wrong rank ends up with weight
            // NONE.
            int rank = t.IsArray ? t.GetArrayRank() : 0;
            if (objp.isarray && rank == objp.rank)
            {
                // Doubles and decimal floats fit Int64 only by CAST, and only when no integer
                // grade applies.
                NumericConverter.CanConvertToNumber(args, index, ELTYPE.APLLONG, t, out weight);
                if (weight == WEIGHT.NONE)
                {
                    switch (objp.eltype)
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
            POCKET objp = args.get_p_at(index);
            // Reading through a one-element array lets putarray do the conversion to Int64.
            Int64[] R1 = new Int64[1];

            objp.putarray(R1);
            obj = R1[0];

            return true;
        }
        internal override bool ConvertToTypeArray(LOCALP args, int[] index, Type t, out object obj)
        {
            return NumericConverter.ConvertToArray<Int64>(args, index, out obj);
        }

        internal override void ConvertToPocket(LOCALP args, int[] index, Type t, object obj)
        {
            if (t.IsArray)
            {
                args.getarray((Array)obj, index);
                return;
            }
            // The unboxing cast requires obj to be a boxed Int64.
            args.int64topock((Int64)obj, index);
        }
    }

    internal class Int32Converter : WorkspaceConverter<Int32>
    {
        internal override bool CanConvertToType(LOCALP args, int[] index, Type t, out WEIGHT weight)
        {
            // Uses the same APLLONG target as the Int64 converter, so an APLLONG value is EXACT
            // for both.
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

        internal override void ConvertToPocket(LOCALP args, int[] index, Type t, object obj)
        {
            NumericConverter.ConvertToPocket(args, index, t, obj);
        }
    }
    internal class Int16Converter : WorkspaceConverter<Int16>
    {
        internal override bool CanConvertToType(LOCALP args, int[] index, Type t, out WEIGHT weight)
        {
            // APLINTG is the EXACT match here; an integer type that comes later in ELTYPE is
            // graded CAST.
            return NumericConverter.CanConvertToNumber(args, index, ELTYPE.APLINTG, t, out weight);
        }
        internal override bool ConvertToType(LOCALP args, int[] index, Type t, out object obj)
        {
            // Convert.ToInt16 rounds like ToInt32, and throws OverflowException outside -32768 to
            // 32767.
            obj = Convert.ToInt16(args.GetNumber(index));

            return true;
        }
        internal override bool ConvertToTypeArray(LOCALP args, int[] index, Type t, out object obj)
        {
            return NumericConverter.ConvertToArray<short>(args, index, out obj);
        }

        internal override void ConvertToPocket(LOCALP args, int[] index, Type t, object obj)
        {
            // Int16 results are widened to Int32 and written by the shared scalar path.
            NumericConverter.ConvertToPocket(args, index, t, obj);
        }
    }
    internal class SByteConverter : WorkspaceConverter<SByte>
    {
        internal override bool CanConvertToType(LOCALP args, int[] index, Type t, out WEIGHT weight)
        {
            // APLSINT is the EXACT match for signed bytes.
            return NumericConverter.CanConvertToNumber(args, index, ELTYPE.APLSINT, t, out weight);
        }
        internal override bool ConvertToType(LOCALP args, int[] index, Type t, out object obj)
        {
            // Values outside -128 to 127 make Convert.ToSByte throw OverflowException.
            obj = Convert.ToSByte(args.GetNumber(index));
            return true;
        }
        internal override bool ConvertToTypeArray(LOCALP args, int[] index, Type t, out object obj)
        {
            return NumericConverter.ConvertToArray<SByte>(args, index, out obj);
        }

        internal override void ConvertToPocket(LOCALP args, int[] index, Type t, object obj)
        {
            NumericConverter.ConvertToPocket(args, index, t, obj);
        }
    }
}
