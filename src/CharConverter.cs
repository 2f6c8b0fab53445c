/*
 * Converts between interpreter pockets and .NET char values or char arrays, and adds UTF-8 helpers
 * for native strings. CanConvertToType scores a pocket against a target type, and the other
 * methods then move data from pocket to char and back.
 */
using Telsalin;
using System;
using System.Diagnostics.Contracts;
using System.Runtime.InteropServices;

namespace Telsalin.CoreBridge
{
  class CharConverter : WorkspaceConverter<Char>
  {

    /// <summary>
    /// Always returns true, and the score is carried in weight. An object pocket scores only if t
    /// accepts the wrapped object. Any other pocket must be an array of t's rank (0 for a non-array
    /// t) with 8- or 16-bit char elements.
    /// </summary>
    internal override bool CanConvertToType(LOCALP args, int[] index, Type t, out WEIGHT weight)
    {
      var p = args.get_p_at(index);
      int rank;
      if (p.isobject)
      {
        weight = WEIGHT.NONE;
        object o = p.GetObject();
        if (t.IsInstanceOfType(o))
          weight = (o == null) ? WEIGHT.HANDLE_NULL : WEIGHT.EXACT;
        return true;
      }
      // handle scalars here
      weight = WEIGHT.NONE;
      rank = t.IsArray ? t.GetArrayRank() : 0;
      if (p.isarray && p.rank == rank)
      {
        switch (p.eltype)
        {
          case ELTYPE.APLWCHAR8:
          case ELTYPE.APLWCHAR16: // UnicodeString16
            weight = WEIGHT.INTS;
            break;
          default:
            weight = WEIGHT.NONE;
            break;
        }
      }
      return true;

    }

    internal override void ConvertToPocket(LOCALP args, int[] index, Type t, Object obj)
    {
      if (t.IsArray)
      {
        args.getarray((System.Array)obj, index);
      }
      else
      {
        args.chartopock((char)obj, index);
      }
      return;
    }

    internal override bool ConvertToType(LOCALP args, int[] index, Type t, out object obj)
    {
      obj = args.GetChar(index);
      return true;
    }

    internal override bool ConvertToTypeArray(LOCALP args, int[] index, Type t, out object obj)
    {
      POCKET p = args.get_p_at(index);
      if (p.isobject)
      {
        obj = Converters.ConvertToObject(p, t);
      }
      else
      {
        // The char array takes the pocket's shape so that putarray can fill it in place.
        Array a = System.Array.CreateInstance(typeof(char), p.shape);
        p.putarray(a);
        obj = a;
      }
      return true;
    }
  }

  static class StringExtensions
  {
    private static unsafe int IntPtr_strlen(IntPtr ptr)
    {
      int i = 0;
      byte* p;
      // A zero pointer counts as length 0; otherwise bytes are counted up to the first zero byte.
      if (ptr == IntPtr.Zero)
        return 0;
      p = (byte*)ptr.ToPointer();
      while (*p++ != 0) i++;
      return i;
    }
    static public string PtrToStringUTF8(this IntPtr ptr, int len)
    {
      string result = null;
      // A zero pointer yields null, not an empty string.
      if (ptr != IntPtr.Zero)
      {
        result = Marshal.PtrToStringUTF8(ptr, len);

      }
      return result;
    }

    public static string PtrToStringUTF8(IntPtr ptr)
    {
      return PtrToStringUTF8(ptr, IntPtr_strlen(ptr));
    }

    public static IntPtr StringToCoTaskMemUTF8(this string s)
    {
      // The caller must release the result with Marshal.FreeCoTaskMem.
      return Marshal.StringToCoTaskMemUTF8(s);
    }
  }
}
