/*
 * Converts values with user-defined conversion operators. CanOpImplicit and CallOpImplicit wrap
 * one pocket as a one-element pointer array, look for a matching implicit operator on the type,
 * then report or invoke it and release the array. doCast does nothing when htl is zero. Otherwise
 * it returns the object unchanged if it already fits the target type. If not, it tries explicit
 * and then implicit operators on the source type, then the same two on the target type, and writes
 * the result into the args pocket.
 */
using System;
using System.Reflection;

namespace Telsalin.CoreBridge;

internal class Cast
{
  static internal bool CanOpImplicit(Type t, POCKET p)
  {
    var cache = Methods.GetOpImplicits(t);
    var can = false;
    if (cache != null)
    {
      var pkt = new LOCALP(p.workspace_);
      pkt.mkarray(ELTYPE.APLPNTR, 1);
      // Installing p as the only element lets FindMatch treat it like a call with one argument.
      pkt.install(p, new int[1], true);
      var match = Arguments.FindMatch(cache.fns, pkt, out var error);
      can = (match != null);
      pkt.release();
    }
    return can;
  }

  static internal object CallOpImplicit(Type t, POCKET p)
  {
    var cache = Methods.GetOpImplicits(t);
    object rslt = null;
    if (cache != null)
    {
      var pkt = new LOCALP(p.workspace_);
      pkt.mkarray(ELTYPE.APLPNTR, 1);
      pkt.install(p, new int[1], true);
      var match = Arguments.FindMatch(cache.fns, pkt, out var error);
      // The finally block releases the temporary array even when the operator throws.
      try
      {
        if (match != null)
        {
          var iargs = Arguments.Convert(match, null, null, pkt, out var br);
          rslt = match.fn.Invoke(null, iargs);
        }
      }
      finally
      {
        pkt.release();
      }
    }
    return rslt;
  }

  static internal nint doCast(Workspace workspace,
    int code, nint htl, nint handle, nint args)
  {
    var pktl = new LOCALP(workspace, args);
    Type tl = null;
    Type tr = null;
    nint h = IntPtr.Zero;
    object rslt = null;

    if (htl != IntPtr.Zero)
    {
      object r = null;
      tl = (Type)GCHANDLE.Object(htl);
      if (handle != IntPtr.Zero)
      {
        r = GCHANDLE.Object(handle);
        // When the object is already an instance, it is returned as is with a new handle to the
        // target type, and no operator is searched for.
        if (tl.IsInstanceOfType(r))
        {
          rslt = r;
          h = GCHANDLE.Create(tl);
        }
        else
        {
          tr = r.GetType();
        }
      }
      if (rslt == null)
      {
        MethodBaseCache cache = null;
        MemberCache mc;
        if (tr != null)
        {
          mc = Methods.GetOpExplicits(tr, tl);
          if (mc != null)
          {
            cache = Arguments.FindMatch(mc, new LOCALP(workspace, args), null, out var er);
          }
          if (cache == null)
          {
            mc = Methods.GetOpImplicits(tr);
            if (mc != null)
            {
              cache = Arguments.FindMatch(mc, new LOCALP(workspace, args), null, out var er);
            }
          }
        }
        if (cache == null)
        {
          mc = Methods.GetOpExplicits(tl, tl);
          if (mc != null)
          {
            cache = Arguments.FindMatch(mc, new LOCALP(workspace, args), null, out var er);
          }
          if (cache == null)
          {
            mc = Methods.GetOpImplicits(tl);
            if (mc != null)
            {
              cache = Arguments.FindMatch(mc, new LOCALP(workspace, args), null, out var er);
            }
          }
        }
        if (cache != null)
        {
          var iargs = Arguments.Convert(cache, null, r, pktl, out var br);
          rslt = cache.fn.Invoke(r, iargs);
        }
        if (rslt == null && tr != null)
        {
          // Enum-to-int fallback: an enum value whose underlying number is 3 is written as the
          // 32-bit integer 3.
          if (tr.IsEnum && tl == typeof(int))
          {
            pktl.release();
            pktl.int32topock(Convert.ToInt32(r));
            return h;
          }
        }
      }
      pktl.release();
      pktl.objtopock(rslt);
    }
    return h;
  }
}
