/*
 * Drives a native thread map record held by the Host library, through which managed code and the
 * interpreter exchange a call's function name, arguments, result, error and state. ThreadMap wraps
 * that record's pointer. Each property and setter forwards to a native accessor, and managed
 * objects cross as GCHANDLE handles rather than as direct references. Sync.Wait keeps waiting on
 * the record until the host returns 0, and Restart writes a new state before resuming the
 * interpreter. Tests exposes setup and error-mapping entry points for test code.
 */
using System;
using System.IO;
using System.Diagnostics.Contracts;

using Telsalin.CoreBridge;


namespace Telsalin.CoreBridge
{
  public class Tests
  {
    /// <summary>
    /// Asserts that thro is false, then returns thro, so passing true exercises a failing
    /// assertion.
    /// </summary>
    public bool ThrowAssertion(bool thro)
    {
      Assert.IsTrue(() => !thro);
      return thro;
    }
    public Error MapExceptionToError(Exception e)
    {
      return Exceptions.Utils.MapExceptionToError(e);
    }

    public ThisClassHasNoInConverter no_in_field = new ThisClassHasNoInConverter();
    public ThisClassHasNoOutConverter no_out_field = new ThisClassHasNoOutConverter();

    /// <summary>
    /// Both initialisers delegate directly to CoreBridge.
    /// </summary>
    public static IntPtr InitCoreBridge()
    {
      return CoreBridge.InitCoreBridge();
    }
    public static Interpreter InitForTesting(string dws)
    {
      return CoreBridge.InitForTesting(dws);
    }

  }

  class Sync
  {
    internal static void Wait(Workspace workspace, ThreadMap map)
    {
      bool processed = false;
      // Waits again until the host hands control back normally (return code 0).
      while (!processed)
      {
        // Any nonzero return from map.Wait means waiting again, and the number of retries has no
        // limit.
        processed = map.Wait() == 0;

      }
    }

  }

  class ThreadMap
  {

    /// <summary>
    /// Entry points are bound by name from the Host library. Strings are passed as pointers
    /// prepared by the callers, not marshalled by these declarations.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("Host", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern IntPtr ThreadMapAllocate();
    [System.Runtime.InteropServices.DllImport("Host", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern void ThreadMapFree();
    [System.Runtime.InteropServices.DllImport("Host", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern void ThreadMapSetIDXS(IntPtr ptr, int idx, int idx_class, int weak);
    [System.Runtime.InteropServices.DllImport("Host", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern void ThreadMapSetFN(IntPtr ptr, IntPtr str);
    [System.Runtime.InteropServices.DllImport("Host", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern void ThreadMapSetPROP(IntPtr ptr, IntPtr str);
    [System.Runtime.InteropServices.DllImport("Host", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern void ThreadMapSetRSLTTYPE(IntPtr ptr, IntPtr str);
    [System.Runtime.InteropServices.DllImport("Host", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern IntPtr ThreadMapGetRSLTTYPE(IntPtr ptr);
    [System.Runtime.InteropServices.DllImport("Host", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern void ThreadMapSetARGS(IntPtr ptr, IntPtr handle, int count);
    [System.Runtime.InteropServices.DllImport("Host", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern IntPtr ThreadMapGetARGS(IntPtr ptr);
    [System.Runtime.InteropServices.DllImport("Host", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern IntPtr ThreadMapGetRSLT(IntPtr ptr);
    [System.Runtime.InteropServices.DllImport("Host", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern int ThreadMapGetIDX_CLASS(IntPtr ptr);
    [System.Runtime.InteropServices.DllImport("Host", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern int ThreadMapGetIDX(IntPtr ptr);
    [System.Runtime.InteropServices.DllImport("Host", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern int ThreadMapSetHANDLE(IntPtr ptr, IntPtr param);
    [System.Runtime.InteropServices.DllImport("Host", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern IntPtr ThreadMapGetPARAM(IntPtr ptr);
    [System.Runtime.InteropServices.DllImport("Host", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern int ThreadMapSetPARAM(IntPtr ptr, IntPtr param);
    [System.Runtime.InteropServices.DllImport("Host", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern int ThreadMapSetSTATE(IntPtr ptr, SyncStructs.SyncState state);
    [System.Runtime.InteropServices.DllImport("Host", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern SyncStructs.SyncState ThreadMapGetSTATE(IntPtr ptr);
    [System.Runtime.InteropServices.DllImport("Host", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern int ThreadMapGetON_MAIN_THREAD(IntPtr ptr);
    [System.Runtime.InteropServices.DllImport("Host", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern int ThreadMapRestartAPL(IntPtr sdyalog, IntPtr ptr);
    [System.Runtime.InteropServices.DllImport("Host", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern int ThreadMapGetERROR(IntPtr ptr);
    [System.Runtime.InteropServices.DllImport("Host", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern IntPtr ThreadMapGetEXCEPTION(IntPtr ptr);
    [System.Runtime.InteropServices.DllImport("Host", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern IntPtr ThreadMapSetEXCEPTION(IntPtr ptr, IntPtr h);
    [System.Runtime.InteropServices.DllImport("Host", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern IntPtr ThreadMapGetNET_FROM_APL(IntPtr ptr);
    [System.Runtime.InteropServices.DllImport("Host", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern int ThreadMapGetSYSERROR(IntPtr ptr);
    [System.Runtime.InteropServices.DllImport("Host", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern int ThreadMapSetNETTHREAD(IntPtr ptr, IntPtr handle);
    [System.Runtime.InteropServices.DllImport("Host", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern int ThreadMapGetRETN(IntPtr ptr);
    [System.Runtime.InteropServices.DllImport("Host", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern IntPtr ThreadMapGetRSLT_lp(IntPtr ptr);
    [System.Runtime.InteropServices.DllImport("Host", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern int ThreadMapGetAPL_tid(IntPtr ptr);

    [System.Runtime.InteropServices.DllImport("Host", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern int ThreadMapWAIT(IntPtr sdyalog, IntPtr ptr);

    [System.Runtime.InteropServices.DllImport("Host", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern int ThreadMapSetTHUNKS(IntPtr sdyalog, IntPtr ptr);

    /// <summary>
    /// _ptr is the native record. _allocated is true only when Allocate created that record, and
    /// this flag decides whether Free releases anything.
    /// </summary>
    private IntPtr _ptr;
    private bool _allocated;
    private Workspace _workspace;
    internal string _fn;

    private void Allocate()
    {
      // A record is allocated only while none is attached. A zero pointer from the host is
      // reported as OutOfMemoryException.
      if (_ptr == IntPtr.Zero)
      {
        _ptr = ThreadMapAllocate();
        if (IntPtr.Zero == _ptr)
          throw new OutOfMemoryException();
        _allocated = true;
      }

    }
    /// <summary>
    /// Wraps an existing record when ptr is nonzero, leaving _allocated false; a zero ptr allocates
    /// a new record.
    /// </summary>
    internal ThreadMap(Workspace workspace, IntPtr ptr, string fn)
    {
      _allocated = false;

      _ptr = ptr;
      _workspace = workspace;
      _fn = fn;
      if (_ptr == IntPtr.Zero) Allocate();

    }
    /// <summary>
    /// No three-argument form applies while fn is missing, so this chains to the full constructor
    /// with its defaults. That allocates a fresh record with its state set to SYNC_NEW.
    /// </summary>
    internal ThreadMap(Workspace workspace) : this(workspace, IntPtr.Zero)
    {

    }

    /// <summary>
    /// Fills every field of a call record, starting its state at SYNC_NEW. obj, args and rslttype
    /// are handed to the host as GCHANDLE handles.
    /// </summary>
    internal ThreadMap(Workspace workspace, IntPtr? ptr = null, object obj = null, IntPtr? param_ = null
      , int idx = 0, int idx_class = 0, bool weaks = false
      , string fn = null, string propname = null, Type rslttype = null
      , object args = null, int nargs = 0)
    {
      _ptr = ptr ?? IntPtr.Zero;
      // Allocate runs before any setter because every setter writes through _ptr. A supplied
      // nonzero ptr is used as it is.
      Allocate();
      _workspace = workspace;
      this.state = SyncStructs.SyncState.SYNC_NEW;
      this.set_Handle(obj);
      this.param = param_ ?? IntPtr.Zero;
      this.set_idxes(idx, idx_class, weaks);
      this.set_fn(fn);
      this.set_PropName(propname);
      this.RsltType = rslttype;
      this.set_args(args, nargs);
    }
    /// <summary>
    /// Only a record that this instance allocated is released; a wrapped record is not released
    /// here.
    /// </summary>
    internal void Free()
    {
      if (_allocated)
        ThreadMapFree();
    }
    internal void set_idxes(int idx, int idx_class, bool weak)
    {
      // An idx of 0 falls back to idx_class, so (0, 5) stores 5 and 5. weak is passed as 1 or 0.
      if (idx == 0) idx = idx_class;
      ThreadMapSetIDXS(this._ptr, idx, idx_class, weak ? 1 : 0);

    }
    /// <summary>
    /// Returns the raw pointer the record holds for the arguments, not an unwrapped object.
    /// </summary>
    internal IntPtr args_ptr { get { return (ThreadMapGetARGS(_ptr)); } }
    /// <summary>
    /// set the args pointing at the STRUCTARGS
    /// </summary>
    /// <param name="args"></param>
    internal void set_args(object args, int nargs)
    {
      // args crosses as a new GCHANDLE handle, together with nargs.
      ThreadMapSetARGS(this._ptr, GCHANDLE.Create(args), nargs);

    }
    internal void set_fn(string s)
    {
      // The string is converted to a native wide string and also kept in _fn, so the managed copy
      // can be read without a native call.
      IntPtr ptr = Interop.wchar_t.FromString(s);
      this._fn = s;
      ThreadMapSetFN(_ptr, ptr);

    }
    internal void set_PropName(string s)
    {
      ThreadMapSetPROP(_ptr, Interop.wchar_t.FromString(s));

    }
    internal int retn
    {
      get { return ThreadMapGetRETN(_ptr); } set { }
    }
    internal IntPtr rslt_lp
    {
      get { return ThreadMapGetRSLT_lp(_ptr); } set { }
    }
    internal int APL_tid
    {
      get { return ThreadMapGetAPL_tid(_ptr); }
    }
    internal Type RsltType
    {
      get
      {
        // The type is stored as a GCHANDLE handle. This getter unwraps it, while RsltType_ptr
        // returns the raw handle.
        return GCHANDLE.Object<Type>(ThreadMapGetRSLTTYPE(this._ptr));
      }

      set
      {
        ThreadMapSetRSLTTYPE(this._ptr, GCHANDLE.Create(value));
      }


    }

    internal IntPtr RsltType_ptr
    {
      get
      {
        return ThreadMapGetRSLTTYPE(this._ptr);
      }
    }
    internal void set_Handle(object obj)
    {
      ThreadMapSetHANDLE(this._ptr, GCHANDLE.Create(obj));

    }

    internal Exception exception
    {
      get
      {

        return GCHANDLE.Object<Exception>(ThreadMapGetEXCEPTION(_ptr));
      }

      set
      {
        // Only null may be assigned, which clears the native exception slot; any other value
        // throws NotSupportedException.
        if (value != null) throw new NotSupportedException();
        _ = ThreadMapSetEXCEPTION(this._ptr, IntPtr.Zero);
      }
    }
    /// <summary>
    /// error and syserror are read-only views of native fields.
    /// </summary>
    internal int error { get { return ThreadMapGetERROR(_ptr); } }
    /// <summary>
    /// param is a raw pointer passed through unchanged in both directions.
    /// </summary>
    internal IntPtr param
    {
      get
      {
        return ThreadMapGetPARAM(this._ptr);

      }
      set
      {
        ThreadMapSetPARAM(this._ptr, value);

      }


    }
    internal IntPtr get_ptr()
    {
      return _ptr;
    }
    internal object Rslt
    {
      get
      {
        // The result is read back as an object from the handle stored in the record.
        return GCHANDLE.Object(ThreadMapGetRSLT(_ptr));

      }
    }
    internal int syserror
    {
      get
      {
     
        return ThreadMapGetSYSERROR(_ptr);
      }

    }
    internal int get_idx_class()
    {
      return ThreadMapGetIDX_CLASS(_ptr);
    }

    internal SyncStructs.SyncState state
    {
      get { return ThreadMapGetSTATE(_ptr); }
      set { ThreadMapSetSTATE(_ptr, value); }
    }
    internal MethodStructs.NET_FROM_APL from_apl
    {
      get
      {
        // Each read builds a new NET_FROM_APL from the current native pointer.
        return new MethodStructs.NET_FROM_APL(ThreadMapGetNET_FROM_APL(this._ptr));

      }

    }
    internal int get_idx() { return ThreadMapGetIDX(_ptr); }
    /// <summary>
    /// Any nonzero native value counts as true.
    /// </summary>
    internal bool get_on_main_thread() { return ThreadMapGetON_MAIN_THREAD(_ptr) != 0; }
    int RestartAPL()
    {
      return ThreadMapRestartAPL(_workspace.sdyalog, _ptr);
    }
    internal void Restart(SyncStructs.SyncState state_)
    {
      // The state is written before the interpreter is restarted, so it is in place when the host
      // resumes.
      this.state = state_;
      RestartAPL();

    }
    internal int Wait()
    {
      // Returns the host's code. Sync.Wait treats 0 as a normal hand-back and waits again on any
      // other value.
      return (ThreadMapWAIT(this._workspace.sdyalog, this._ptr));
    }

    internal IntPtr thunks { set { ThreadMapSetTHUNKS(this._ptr, value); } }
    /// <summary>
    /// Write-only. The thread object is passed to the host as a new GCHANDLE handle.
    /// </summary>
    internal ThreadSync threads_netobject { set { ThreadMapSetNETTHREAD(_ptr, GCHANDLE.Create(value)); } }
  }
}
