/*
 * Extension helpers for reading and writing unmanaged memory through Marshal, each scaling its
 * offset by the size of the value it touches, plus a handle-to-object lookup and tests for zero
 * and for small encoded values.
 */
using System;
using System.Runtime.InteropServices;

namespace Telsalin.CoreBridge
{
    internal static class IntPtrExtensions
    {
        /// <summary>
        /// retrieve the object referenced by a handle
        /// </summary>
        internal static object toObject(this IntPtr s)
        {
            return GCHANDLE.Object(s);
        }
        internal static bool NonZero(this IntPtr s)
        {
            return s != IntPtr.Zero;
        }
        /// <summary>
        /// IntPtr is often overloadued to also encode smaller values
        /// used in fast short circuitery in terms of pointers to G must exceed g_size
        /// </summary>
        internal static bool IsPtr(this IntPtr s)
        {
            var val = s.ToInt64();
            // Values 0 through 0x200 inclusive count as encoded small values and anything else,
            // negatives included, as a pointer: 0x200 gives false, while 0x201 and -1 give true.
            return (val < 0 || val > 0x200);
        }
        internal static IntPtr ReadIntPtr(this IntPtr s, int offset)
        {
            // Offset counts pointer-sized slots, so on a 64-bit process offset 3 reads at byte 24.
            return Marshal.ReadIntPtr(s, offset * Marshal.SizeOf(typeof(IntPtr)));
        }
        internal static void WriteIntPtr(this IntPtr s, IntPtr val, int offset)
        {
            Marshal.WriteIntPtr(s, offset * Marshal.SizeOf(typeof(IntPtr)), val);
        }
        internal static int ReadInt32(this IntPtr s, int offset)
        {
            // Offset counts 4-byte slots, so offset 2 reads bytes 8 to 11; the Int16 reader uses
            // 2-byte slots and the byte helpers take plain byte offsets.
            return Marshal.ReadInt32(s, offset * 4);
        }
        internal static void WriteInt32(this IntPtr s, int val, int offset)
        {
            // A zero pointer turns the write into a no-op.
            if (IntPtr.Zero != s)
                Marshal.WriteInt32(s, offset * 4, val);
        }
        internal static void WriteInt32(this IntPtr s, int val)
        {
            s.WriteInt32(val, 0);
        }
        internal static short ReadInt16(this IntPtr s, int offset)
        {
            return Marshal.ReadInt16(s, offset * 2);
        }
        internal static sbyte ReadSByte(this IntPtr s, int offset)
        {
            return (sbyte)(Marshal.ReadByte(s, offset));
        }
        internal static byte ReadByte(this IntPtr s, int offset)
        {
            return Marshal.ReadByte(s, offset);
        }
        internal static void Memset(this IntPtr s, int offset, byte val, int count)
        {
            for (var i = offset; i < offset + count; ++i)
                Marshal.WriteByte(s, i, val);
        }
         public static void ReadArray(this IntPtr ptr, int index, long[] value, int count)
        {
            for (int i = 0; i < count; i++)
            {
                // Fills value[0..count-1] from consecutive pointer slots starting at slot index.
                value[i] = ptr.ReadIntPtr(index + i);
            }
        }
    }
}
