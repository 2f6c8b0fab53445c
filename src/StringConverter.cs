/*
 * Converts between interpreter pockets and .NET strings or string arrays. A char vector maps to
 * one string, and a nested array of char vectors maps to a string array. CanConvertToType checks
 * the elements of a nested array by calling itself on each one.
 */
using Telsalin;
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Telsalin.CoreBridge
{
  class StringConverter : WorkspaceConverter<string>
  {


    //============================================================
    internal static string APLWCHAR32ToString(IntPtr data, int bound)
    {
      // bound counts 32-bit characters, so a bound of 3 copies 12 bytes for UTF-32 decoding.
      int count = bound * 4;
      var array = new byte[count];
      Marshal.Copy(data, array, 0, count);
      return new UTF32Encoding().GetString(array, 0, count);
    }

    internal override bool CanConvertToType(LOCALP args, int[] index, Type t, out WEIGHT weight)
    {
      var p = args.get_p_at(index);
      weight = WEIGHT.NONE;

      if (p.isarray)
      {         // Array - but must be char array
        ELTYPE eltype = p.eltype;
        if (t.IsArray)
        { // if we're looking for an array of string
          if (p.eltype == ELTYPE.APLPNTR && p.rank == t.GetArrayRank())
          {  // nested and conforming
            // SAME AS for nested array of strings ...
            var indexWorking = LOCALP.extend_index(index);
            // Steps the leading index slot across the p.bound elements. The first element that
            // does not score EXACT returns early with weight still NONE.
            indexWorking[0] = 0;
            while (indexWorking[0] < p.bound)
            {
              WEIGHT w = WEIGHT.NONE;
              CanConvertToType(args, indexWorking, typeof(string), out w);
              if (w != WEIGHT.EXACT)
                return true;  // Even weight none is better - will signal conversion error
              indexWorking[0]++;
            }
            weight = WEIGHT.EXACT;
          }
        }
        else if (p.rank == 1 || p.rank == 0)
        {          // Must be a vector                                               
          // Rank 0 or 1 with 8-, 16- or 32-bit char elements is an exact match; other pockets,
          // including non-array ones, stay at NONE.
          if (eltype == ELTYPE.APLWCHAR8 || eltype == ELTYPE.APLWCHAR16 || eltype == ELTYPE.APLWCHAR32)
          {
            weight = WEIGHT.EXACT;
          }
        }
      }
      return true;
    }

    internal override bool ConvertToTypeArray(LOCALP args, int[] index, Type t, out object obj)
    {
      // Each element is read with GetString into a typed string array.
      ObjectConverter.ConvertToTypedArray<string>(args, index, out obj, (p, i) => p.GetString(i));
      return true;
    }


    internal override bool ConvertToType(LOCALP args, int[] index, Type t, out object obj)
    {
      POCKET p = args.get_p_at(index);
      if (p.isobject)
      {
        obj = Converters.ConvertToObject(p, t);
      }
      else
      {
        // Uses POCKET's explicit conversion to string.
        obj = (string)p;
      }
      return true;
    }

    internal override void ConvertToPocket(LOCALP args, int[] index, Type t, Object obj)
    {
      if (t.IsArray)
      {
        // Arrays are written as a whole through stringstopock, and a scalar through stringtopock.
        args.stringstopock((System.Array)obj, index);
      }
      else
      {
        args.stringtopock((String)obj, index);
      }
      return;
    }

  }
}
