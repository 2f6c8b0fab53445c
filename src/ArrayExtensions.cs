/*
 * Reads a .NET array's shape and maps its element type to a workspace element type, for moving
 * arrays into the workspace.
 */
using System;
namespace Telsalin.CoreBridge
{
    static class ArrayExtensions
    {
        /// <summary>
        /// Length per dimension is taken as upper bound plus one, which assumes zero-based
        /// dimensions. For example, new int[2,3] gives {2, 3}.
        /// </summary>
        public static int[] GetShape(this Array array)
        {
            int[] result = new int[array.Rank];
            for (int i = 0; i < array.Rank; i++)
                result[i] = 1 + array.GetUpperBound(i);
            return result;
        }
        /// <summary>
        /// Boolean and SByte both map to APLSINT, and Int32 maps to APLLONG. Any element type not
        /// listed, such as string, float or object, yields NONE.
        /// </summary>
        public static ELTYPE GetELTYPE(this Array array)
        {
            ELTYPE eltype = ELTYPE.NONE;
            switch (Type.GetTypeCode(array.GetType().GetElementType()))
            {
                case TypeCode.Char: eltype = ELTYPE.APLWCHAR16; break;
                case TypeCode.Boolean: eltype = ELTYPE.APLSINT; break;
                case TypeCode.Int16: eltype = ELTYPE.APLINTG; break;
                case TypeCode.Int32: eltype = ELTYPE.APLLONG; break;
                case TypeCode.SByte: eltype = ELTYPE.APLSINT; break;
                case TypeCode.Byte: eltype = ELTYPE.NET_BYTE; break;
                case TypeCode.Double: eltype = ELTYPE.APLDOUB; break;
                case TypeCode.Int64: eltype = ELTYPE.APLQUAD; break;
            }
            return eltype;
        }
    }
}
