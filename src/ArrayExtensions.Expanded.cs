/*
 * Adds helpers that describe a .NET array in the form the bridge uses. GetShape lists the array's
 * dimensions, and GetELTYPE maps its element type to a bridge element code.
 */
using System;

namespace Telsalin.CoreBridge
{
    /// <summary>
    /// Extension methods for array
    /// </summary>
    internal static class ArrayExtensions
    {
        /// <summary>
        /// Call GetShape to get the dimensions of the MultiArray 
        /// </summary>
        public static int[] GetShape(this Array array)
        {
            int[] shape = new int[array.Rank];
            for (int i = 0; i < array.Rank; i++)
            {
                // For a zero-based array the upper bound plus one is the length, so new int[3,4]
                // gives upper bounds 2 and 3 and the shape {3,4}.
                shape[i] = 1 + array.GetUpperBound(i);
            }
            return shape;
        }

        public static ELTYPE GetELTYPE(this Array array)
        {
            ELTYPE eltype = ELTYPE.NONE;

            // Boolean and SByte both map to APLSINT. Element types not listed here, such as
            // string, float, decimal or object, leave the result as NONE.
            switch (Type.GetTypeCode(array.GetType().GetElementType()))
            {
                case TypeCode.Char:
                    eltype = ELTYPE.APLWCHAR16;
                    break;
                case TypeCode.Boolean:
                    eltype = ELTYPE.APLSINT;
                    break;
                case TypeCode.Int16:
                    eltype = ELTYPE.APLINTG;
                    break;
                case TypeCode.Int32:
                    eltype = ELTYPE.APLLONG;
                    break;
                case TypeCode.SByte:
                    eltype = ELTYPE.APLSINT;
                    break;
                case TypeCode.Byte:
                    eltype = ELTYPE.NET_BYTE;
                    break;
                case TypeCode.Double:
                    eltype = ELTYPE.APLDOUB;
                    break;
                case TypeCode.Int64:
                    eltype = ELTYPE.APLQUAD;
                    break;
            }
            return eltype;
        }
    }
}
