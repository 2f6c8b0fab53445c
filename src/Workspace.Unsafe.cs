/*
 * Wraps the native Host library's entry points for one interpreter workspace, identified by the
 * sdyalog handle given to the constructor and passed as the first argument to every native call.
 * Method calls, instance creation and workspace loading are queued through AddRequest as ThreadMap
 * requests. Each request is then either run at once on the main thread or waited for. Afterwards
 * CheckErrors and the syserror fields turn the request's outcome into exceptions. Once a syserror
 * has been recorded, CheckSyserror makes every later SyncCall, CreateInstance and LoadWorkspace
 * fail immediately. The other members convert strings, decimals, arrays, settings, version numbers
 * and status messages between .NET values and the host's representations.
 */
using System;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Text;
using System.Globalization;
using Telsalin.CoreBridge.Exceptions;
using static Telsalin.CoreBridge.SyncStructs;
using static Telsalin.CoreBridge.ExportStructs;

namespace Telsalin.CoreBridge
{
    class Workspace
    {
        [DllImport("Host", CharSet = CharSet.Unicode, SetLastError = false)]
        static extern IntPtr doObjectToNamespace(nint sdyalog, IntPtr obj, IntPtr type);

        [DllImport("Host", CharSet = CharSet.Ansi, SetLastError = false)]
        static extern IntPtr doStringToPock(nint sdyalog, IntPtr val);

        [DllImport("Host", CharSet = CharSet.Unicode, SetLastError = false)]
        static extern void doSaveException(nint sdyalog, IntPtr handle);

        /// <summary>
        /// Returns either a pointer to the new array or, when the value is not a pointer, an error
        /// code that getarray turns into an exception.
        /// </summary>
        [DllImport("Host", CharSet = CharSet.Unicode, SetLastError = false)]
        static extern IntPtr dogetarray(nint sdyalog, 
            int eltype,
            int rank,
            Int32[] bound,
            IntPtr data,
            int datatype);

        /// <summary>
        /// Writes the function's UTF-8 name into the supplied buffer of len bytes and returns the
        /// name's length, with zero meaning no name was produced.
        /// </summary>
        [DllImport("Host", CharSet = CharSet.Unicode, SetLastError = false)]
        static extern int doGetFunctionInfo(nint sdyalog, nint ptr, 
            nint nameptr, 
            int len,
            out int idx,
            out int idx_class);

        [DllImport("Host", CharSet = CharSet.Unicode, SetLastError = false)]
        static extern nint doCallNow(nint sdyalog, nint ptr);
        
        /// <summary>
        /// The pointer returned here is wrapped in a fresh ThreadMap by AddRequest.
        /// </summary>
        [DllImport("Host", CharSet = CharSet.Unicode, SetLastError = false)]
        static extern nint doAddRequest(nint sdyalog, SyncState state, nint ptr);

        [DllImport("Host", CharSet = CharSet.Unicode, SetLastError = false)]
        static extern nint doscalnum(nint sdyalog, int val);

        [DllImport("Host", CharSet = CharSet.Unicode, SetLastError = false)]
        static extern IntPtr doGetNamedConst(nint sdyalog, int val);

        [DllImport("Host", CharSet = CharSet.Unicode)]
        static extern IntPtr doSaveEventDictionary(nint sdyalog, int idx, IntPtr handle);

        [DllImport("Host", CharSet = CharSet.Unicode)]
        static extern IntPtr doSyncFreeWeakReferences(nint sdyalog, IntPtr[] weaks, int count);

        [DllImport("Host", CharSet = CharSet.Unicode)]
        static extern void docoalesce(nint sdyalog, nint val);

        [DllImport("Host", CharSet = CharSet.Unicode)]
        static extern int do_copy_out(nint sdyalog, IntPtr p, IntPtr dst, ELTYPE eltype);

        [DllImport("Host", CharSet = CharSet.Unicode)]
        static extern int doStringToDecf(nint sdyalog, IntPtr p, int index, IntPtr utf8);

        /// <summary>
        /// Returns the number of bytes written into the utf8 buffer, which getDecimal decodes.
        /// </summary>
        [DllImport("Host", CharSet = CharSet.Unicode)]
        static extern int doDecfToString(nint sdyalog, IntPtr p, int index, IntPtr utf8);

        [DllImport("Host", CharSet = CharSet.Unicode)]
        static extern void regp(nint sdyalog, IntPtr lp);

        [DllImport("Host", CharSet = CharSet.Unicode)]
        static extern void remp_free(nint sdyalog, IntPtr lp);

        [DllImport("Host", CharSet = CharSet.Unicode)]
        static extern IntPtr regp_alloc(nint sdyalog);

        [DllImport("Host", CharSet = CharSet.Unicode)]
        static extern void gerp(nint sdyalog, IntPtr lp);

        [DllImport("Host", CharSet = CharSet.Unicode)]
        static extern void cutp(nint sdyalog, IntPtr lp);

        [DllImport("Host", CharSet = CharSet.Unicode)]
        static extern IntPtr get_pp(nint sdyalog, IntPtr lp, int[] index, int length);

        [DllImport("Host", CharSet = CharSet.Unicode)]
        static extern IntPtr set_pp(nint sdyalog, IntPtr lp, int[] index, int length, IntPtr p, bool inc);

        [DllImport("Host", CharSet = CharSet.Unicode)]
        static extern double doGetNumber(nint workspace, IntPtr addr, int index);

        [DllImport("Host", CharSet = CharSet.Unicode)]
        static extern IntPtr doGetObject(nint workspace, IntPtr addr);
        
        [DllImport("Host", CharSet = CharSet.Unicode)]
        static extern int doMinMax(nint sdyalog, IntPtr ptr, out int min, out int max);

        [DllImport("Host", CharSet = CharSet.Unicode)]
        static extern int doCreateInstance(nint sdyalog, IntPtr thunks, int idx_class, IntPtr handle);

        [DllImport("Host", CharSet = CharSet.Unicode)]
        static extern void doOutputStatusMessage(nint sdyalog, int tabs, nint msg, int flags);

        [DllImport("Host", CharSet = CharSet.Unicode)]
        static extern int doRunLX(nint sdyalog, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef=typeof(Interop.wchar_t.ArrayMarshaler))] string[] args, int argc);

        [DllImport("Host", CharSet = CharSet.Unicode)]
        static extern int doGetSetting(nint sdyalog, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))] string name, out nint value);

        [DllImport("Host", CharSet = CharSet.Unicode)]
        static extern void doGetVersion(nint sdyalog, out uint v1, out uint v2, out uint v3);

        [DllImport("Host", CharSet = CharSet.Unicode)]
        static extern void doSaveTypeBuilder(nint sdyalog, IntPtr handle, Int32 idx);

        [DllImport("Host", CharSet = CharSet.Unicode)]
        static extern nint doFindTypeBuilder(nint sdyalog, Int32 idx, string name);

        [DllImport("Host", CharSet = CharSet.Unicode)]
        static extern nint doGetSavedInterface(nint sdyalog, IntPtr ns, IntPtr nsr);
        /// <summary>
        /// Set together with SyserrorException when a SyncCall reports a syserror, but only
        /// SyserrorException is consulted by CheckSyserror.
        /// </summary>
        public int syserror_;

        /// <summary>
        /// Once non-null, every later SyncCall, CreateInstance and LoadWorkspace throws at
        /// CheckSyserror, wrapping this first exception; nothing in this class clears it.
        /// </summary>
        public Exceptions.TelsalinSyserrorException SyserrorException;

        private int Syserror
        {
            get { return syserror_; }
        }

        internal void CheckSyserror()
        {
            // The wrapper type differs from the one thrown at the moment of failure in SyncCall,
            // so the first failure stays distinguishable from later refusals.
            if (SyserrorException != null)
                throw new Exceptions.TelsalinHadSyserrorException(SyserrorException);
        }

        /// <summary>
        /// Native handle of the host workspace, passed as the first argument of every Host call
        /// made by this instance.
        /// </summary>
        internal nint sdyalog;

        public Workspace(nint sdyalog_)
        {
            sdyalog = sdyalog_;
        }

        internal void CheckThreadAccess()
        {
        }

        internal bool ProcessSyncToken(IntPtr token)
        {
            return true;
        }

        /// <summary>
        /// The returned ThreadMap wraps the host's pointer and keeps the original map's _fn;
        /// callers watch state and results on it, not on the map they passed in.
        /// </summary>
        internal ThreadMap AddRequest(SyncState state, ThreadMap map)
        {
            return new ThreadMap(this, doAddRequest(sdyalog, state, map.get_ptr()), map._fn);

        }

        /// <summary>
        /// Error codes are only inspected when state is SYNC_ERROR: -1 becomes
        /// MissingMethodException naming the method, -2 throws only when a result type was expected
        /// and is otherwise ignored, and any other code becomes a generic exception.
        /// </summary>
        internal void CheckErrors(ThreadMap map, string Name)
        {
            if (map.state == SyncState.SYNC_ERROR)
            {
                switch (map.error)
                {
                case (int)SyncError.SYNC_ERROR_METHODNOTFOUND:
                    throw new MissingMethodException("Method not found " + Name);

                case (int)SyncError.SYNC_ERROR_OBJECTNOTFOUND:
                    if (map.RsltType != null )
                        throw new Exception("Attempt to use object out of scope");
                    break;

                default:
                    throw new Exception("Generic Telsalin APL runtime error: " + Name);
                }
            }

            if (map.exception != null)
            {
                // Independently of the error state, a stored exception is cleared before it is
                // rethrown, so a second CheckErrors on the same map does not throw it again.
                var e = map.exception;
                map.exception = null;
                throw e;
            }
        }

        /// <summary>
        /// Runs the queued request on the calling thread; the host returns a GC handle that
        /// GCHANDLE.Destroy converts back to the result object.
        /// </summary>
        internal object CallNow(ThreadMap map)
        {
            return GCHANDLE.Destroy(doCallNow(sdyalog, map.get_ptr()));
        }

        /// <summary>
        /// Order matters: the syserror check comes before queuing, and the result-type handle is
        /// read from the returned map before the call runs and destroyed after it. Errors are
        /// checked before the syserror code, and the request is restarted as SYNC_FINISHED only
        /// when neither threw.
        /// </summary>
        internal object SyncCall(int idx, int idx_class, string Name, string PropName, int nargs, Object args, Type RsltType, bool weaks)
        {
            CheckSyserror();
            var map = new ThreadMap(this, null, null, null, idx, idx_class, weaks, Name, PropName, RsltType, args, nargs);
            var result = AddRequest(SyncState.SYNC_RUNMETHOD, map);
            var RsltType_ptr = result.RsltType_ptr;

            Object obj;

            // When the host reports the current thread as its main thread the call runs inline;
            // otherwise the result comes from ThreadSync.Wait.
            if (result.get_on_main_thread()) 
            {
                obj = CallNow(result);
            }
            else
            {
                obj = ThreadSync.Wait(this, result);
            }

            // Destroying the handle before any error check means this happens on both successful
            // and failing paths.
            GCHANDLE.Destroy(RsltType_ptr);
            CheckErrors(result, Name);
            // A nonzero syserror is recorded on the workspace before throwing, which makes all
            // later queued calls fail in CheckSyserror.
            if (result.syserror != 0)
            {
                var syserr = new Exceptions.TelsalinSyserrorException(result.syserror);
                this.SyserrorException = syserr;
                this.syserror_ = result.syserror;
                throw syserr;
            }
            
            // Reached only when nothing was thrown, so a failed request is never marked
            // SYNC_FINISHED here.
            result.Restart(SyncState.SYNC_FINISHED);

            return obj;
        }

        /// <summary>
        /// Uses a 256-byte unmanaged buffer for the UTF-8 name. A zero return leaves name null and
        /// yields false; otherwise rtn is used as the name's byte length.
        /// </summary>
        internal bool GetFunctionInfo(IntPtr p, out string name, out int inst, out int cls)
        {
            name = null;
            inst = 0; cls = 0;
            const int MAX_LENGTH = 256;
            int rtn;
            var namebuf = Marshal.AllocHGlobal(MAX_LENGTH);
            rtn = doGetFunctionInfo(sdyalog, p, namebuf, MAX_LENGTH, out inst, out cls);
            if(rtn!=0)
                name = namebuf.PtrToStringUTF8(rtn);
            Marshal.FreeHGlobal(namebuf);
            return rtn != 0;
        }

        internal int MinMax(nint p, out int min, out int max)
        {
            return doMinMax(sdyalog, p, out min, out max);
        }
        
        public IntPtr Constant(POCKET_CONSTANTS which)
        {
            return doGetNamedConst(sdyalog, (int)which);
        }

        /// <summary>
        /// null maps to the NC_NULL constant and an empty string to NC_CZILDE, both without a
        /// conversion call. For example, "" has Length 0 and returns NC_CZILDE, while "ab" is
        /// copied as UTF-8, converted by the host, and the copy freed.
        /// </summary>
        public IntPtr StringToPock(string s)
        {
            var v = IntPtr.Zero;
            if (s == null)
            {
                v = Constant(POCKET_CONSTANTS.NC_NULL);
                return v;
            }
            var bytes = s.Length;
            if (bytes == 0)
            {
                v = Constant(POCKET_CONSTANTS.NC_CZILDE);
                return v;
            }
            var buf = s.StringToCoTaskMemUTF8();
            v = doStringToPock(sdyalog, buf);
            Marshal.FreeCoTaskMem(buf);

            return v;
        }

        /// <summary>
        /// Passes the decimal as text formatted with the en-GB culture, whose decimal separator is
        /// '.', so 1234.5m becomes "1234.5"; doStringToDecf stores it at element index of p.
        /// </summary>
        public void setDecimal(IntPtr p, int index, decimal d)
        {
            IntPtr buf = Marshal.StringToCoTaskMemUTF8(
                d.ToString(CultureInfo.CreateSpecificCulture("en-GB")));
            doStringToDecf(sdyalog, p, index, buf);
            Marshal.FreeCoTaskMem(buf);
        }

        /// <summary>
        /// The host writes the text into a pinned 64-byte buffer and returns its length. It is
        /// parsed with the same en-GB culture as setDecimal, accepting a sign, a point and an
        /// exponent but no thousands separators; for example "-1.5E3" gives -1500.
        /// </summary>
        public decimal getDecimal(IntPtr p, int index)
        {
            var buf = new byte[64];
            var gc = GCHandle.Alloc(buf, GCHandleType.Pinned);
            int size = 0;
            size = doDecfToString(sdyalog, p, index, gc.AddrOfPinnedObject());
            // The buffer is unpinned straight after the native call, since only the managed array
            // is read afterwards.
            gc.Free();
            var s = Encoding.UTF8.GetString(buf, 0, size);
            return decimal.Parse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.CreateSpecificCulture("en-GB"));
        }
        internal IntPtr getnamespace(IntPtr handle, IntPtr type)
        {
            return doObjectToNamespace(sdyalog, handle, type);
        }

        public void setexception(nint handle)
        {
            doSaveException(sdyalog, handle);
        }

        /// <summary>
        /// The rank passed is dims.Length and dims supplies the bounds, so dims {2,3} asks for a
        /// rank-2 array of 2 by 3. A result that is not a pointer is an error code and is thrown as
        /// TelsalinErrorException.
        /// </summary>
        public nint getarray(ELTYPE eltype, int[] dims, IntPtr data, ELTYPE datatype)
        {
            var ptr = dogetarray(sdyalog, (int)eltype, dims.Length, dims, data, (int)datatype);
            if (!ptr.IsPtr())
                throw new TelsalinErrorException((Error)(int)ptr);
            return ptr;
        }

        public nint scalnum(Int32 val)
        {
            return doscalnum(sdyalog, val);
        }

        public void SaveEventDictionary(Int32 idx, nint handle)
        {
            doSaveEventDictionary(sdyalog, idx, handle);
        }


        /// <summary>
        /// Static and given sdyalog explicitly, so it can be called without a Workspace instance.
        /// </summary>
        public static void SyncFreeWeakReferences(nint sdyalog, nint[] weaks, int count)
        {
            doSyncFreeWeakReferences(sdyalog, weaks, count);
        }

        public bool coalesce(nint pp)
        {
            docoalesce(sdyalog, pp);
            return true;
        }

        /// <summary>
        /// The host's zero return means success; any other value yields false.
        /// </summary>
        internal bool copy_out(IntPtr p, IntPtr dst, ELTYPE eltype)
        {
            var res = do_copy_out(sdyalog, p, dst, eltype);
            return res == 0;
        }

        internal void remp_free(IntPtr lp)
        {
            remp_free(sdyalog, lp);
        }

        internal IntPtr regp_alloc()
        {
            return regp_alloc(sdyalog);
        }

        internal void cutp(IntPtr lp)
        {
            cutp(sdyalog, lp);
        }

        internal IntPtr get_pp(IntPtr lp, int[] index, int length)
        {
            return get_pp(sdyalog, lp, index, length);
        }

        internal IntPtr set_pp(IntPtr lp, int[] index, int length, IntPtr p, bool inc)
        {
            return set_pp(sdyalog, lp, index, length, p, inc);
        }

        internal double doGetNumber(IntPtr addr, int index)
        {
            return doGetNumber(sdyalog, addr, index);
        }

        internal IntPtr doGetObject(IntPtr addr)
        {
            return doGetObject(sdyalog, addr);
        }

        internal IntPtr doGetSavedInterface(IntPtr ns, IntPtr addr)
        {
            return doGetSavedInterface(sdyalog, ns, addr);
        }

        /// <summary>
        /// Queues a SYNC_DO_GETINSTANCE request carrying target and calls result.Wait until the
        /// state reaches SYNC_DONE_GETINSTANCE. The index is read before the state is set to
        /// SYNC_REMOVE, so it is taken while the request is still live.
        /// </summary>
        internal Int32 CreateInstance(IntPtr thunks, Int32 idx_class, object target)
        {
            CheckSyserror();
            var map = new ThreadMap(this, null, target, thunks, 0, idx_class, false, null, null, null, null, 0);
            var result = AddRequest(SyncState.SYNC_DO_GETINSTANCE, map);
            while (result.state != SyncState.SYNC_DONE_GETINSTANCE)
                result.Wait();

            var idx = result.get_idx();
            result.state = SyncState.SYNC_REMOVE;
            return idx;
        }

        /// <summary>
        /// Queues the template pointer from load as SYNC_DO_GETTEMPLATE and waits for
        /// SYNC_DONE_GETTEMPLATE; the class index returned comes from load itself, not from the
        /// request.
        /// </summary>
        internal Int32 LoadWorkspace(ExportStructs.TelsalinLoad load)
        {
            var template = load.ptr;
            CheckSyserror();
            var map = new ThreadMap(this, null, null, template, 0, 0, false, null, null, null, null, 0);
            var result = AddRequest(SyncState.SYNC_DO_GETTEMPLATE, map);
            while (result.state != SyncState.SYNC_DONE_GETTEMPLATE)
                result.Wait();

            return load.idx_class;
        }

        /// <summary>
        /// The arguments are passed as native wide strings through the custom marshaler, together
        /// with their count, and the host's return code is handed back unchanged.
        /// </summary>
        internal Int32 RunLX(string[] args)
        {
            return doRunLX(sdyalog, args, args.Length);
        }

        /// <summary>
        /// The setting text comes back through value as a wide-character pointer and is converted
        /// with Interop.wchar_t.ToString.
        /// </summary>
        internal string GetSetting(string name)
        {
            doGetSetting(sdyalog, name, out var value);
            return Interop.wchar_t.ToString(value);
        }

        /// <summary>
        /// Each read queries the host again and joins the three parts with dots, so 19, 0 and 2
        /// give "19.0.2".
        /// </summary>
        internal string VersionString => new Func<string>(() =>
        {
            doGetVersion(sdyalog, out var v1, out var v2, out var v3);
            var sb = new StringBuilder();
            sb.AppendFormat("{0}.{1}.{2}", (Int32)v1, (Int32)v2, (Int32)v3);
            return sb.ToString();
        })();

        /// <summary>
        /// The message is converted to a native wide string that is freed right after the host
        /// call; the error helpers below pass flags 2 and the info helpers pass 1.
        /// </summary>
        internal void OutputStatusMessage(string msg, Int32 tabs, int flags)
        {
            var v = Interop.wchar_t.FromString(msg);
            doOutputStatusMessage(sdyalog, tabs, v, flags);
            Interop.Free(v);
        }

        /// <summary>
        /// Wraps builder in a GCHANDLE and stores it with the host under idx; FindTypeBuilder reads
        /// it back by idx and name and unwraps the handle to a TypeBuilder.
        /// </summary>
        internal void SaveTypeBuilder(TypeBuilder builder, Int32 idx)
        {
            var th = GCHANDLE.Create(builder);
            doSaveTypeBuilder(sdyalog, th, idx);
        }

        internal TypeBuilder FindTypeBuilder(Int32 idx, string name)
        {
            var th = doFindTypeBuilder(sdyalog, idx, name);
            return GCHANDLE.Object<TypeBuilder>(th);
        }

        internal void OutputErrorString(String msg, Int32 tabs)
        {
            OutputStatusMessage(msg, tabs, 2);
        }
        /// <summary>
        /// The overloads without tabs pass zero.
        /// </summary>
        internal void OutputErrorString(String msg)
        {
            OutputErrorString(msg, 0);
        }

        internal void OutputInfoString(string msg, Int32 tabs)
        {
            OutputStatusMessage(msg, tabs, 1);
        }
        internal void OutputInfoString(string msg)
        {
            OutputInfoString(msg, 0);
        }
    }
}
