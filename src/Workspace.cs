/*
 * Wraps the native "Host" library's entry points as instance methods, each passing the stored
 * sdyalog handle as its first argument. Calls into APL go through ThreadMap requests: SyncCall and
 * the other request methods build a map, register it with AddRequest, and then either run it at
 * once on the main thread or wait for it to finish. CheckErrors turns a finished map's state, its
 * pending exception or its syserror code into one exception, and records a syserror so that
 * CheckSyserror throws it again at the start of later SyncCall, CreateInstance and LoadWorkspace
 * calls. Strings and decimals cross the boundary as unmanaged UTF-8 or wchar_t buffers, which are
 * freed once the native call returns.
 */
using System;
using System.Globalization;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Text;

using Telsalin.CoreBridge.Exceptions;
using Telsalin.CoreBridge.ExportStructs;
using Telsalin.CoreBridge.SyncStructs;

using static Telsalin.CoreBridge.Interop;

using APLPointer = System.IntPtr;
using APLValue = System.IntPtr;
using System.Runtime.Loader;

namespace Telsalin.CoreBridge
{
    /// <summary>
    /// Holds one native session handle plus the syserror state that the request methods share.
    /// </summary>
    class Workspace
    {

        /// <summary>
        /// Native session handle passed to every imported call made through an instance method.
        /// </summary>
        internal IntPtr sdyalog;
        /// <summary>
        /// Last nonzero syserror code copied from a map by CheckErrors; it stays 0 until a map
        /// reports one.
        /// </summary>
        public int syserror_ = 0;
        /// <summary>
        /// Set by CheckErrors when a map reports a syserror; while it is non-null, CheckSyserror
        /// throws on each call.
        /// </summary>
        public TelsalinSyserrorException SyserrorException = null;

        #region imported_methods

        // C++ functions interfacing with C APL runtime.

        // Thread-local data eliminated. SDYALOG passed as argument instead.

        [DllImport("Host", CharSet = CharSet.Unicode)]
        private static extern IntPtr doObjectToNamespace(IntPtr sdyalog, IntPtr obj, IntPtr type);

        /// <summary>
        /// The string arrives as a pointer to UTF-8 bytes built by the caller, so the Ansi charset
        /// does not affect how it is marshalled.
        /// </summary>
        [DllImport("Host", CharSet = CharSet.Ansi)]
        private static extern IntPtr doStringToPock(IntPtr sdyalog, IntPtr val);

        [DllImport("Host", CharSet = CharSet.Unicode)]
        private static extern void doSaveException(IntPtr sdyalog, IntPtr handle);

        /// <summary>
        /// Returns either an array pointer or an error code in the same IntPtr; getarray tells them
        /// apart.
        /// </summary>
        [DllImport("Host", CharSet = CharSet.Unicode)]
        private static extern IntPtr dogetarray(IntPtr sdyalog, int eltype, int rank, int[] bound, IntPtr data, int datatype);

        /// <summary>
        /// Writes the function name as UTF-8 into the len-byte buffer at nameptr and returns the
        /// byte count; GetFunctionInfo treats 0 as "no information".
        /// </summary>
        [DllImport("Host", CharSet = CharSet.Unicode)]
        private static extern int doGetFunctionInfo(IntPtr sdyalog, IntPtr ptr, IntPtr nameptr, int len, out int idx, out int idx_class);

        [DllImport("Host", CharSet = CharSet.Unicode)]
        private static extern IntPtr doCallNow(IntPtr sdyalog, IntPtr ptr);

        [DllImport("Host", CharSet = CharSet.Unicode)]
        private static extern IntPtr doAddRequest(IntPtr sdyalog, SyncState state, IntPtr ptr);

        [DllImport("Host", CharSet = CharSet.Unicode)]
        private static extern IntPtr doscalnum(IntPtr sdyalog, int val);

        [DllImport("Host", CharSet = CharSet.Unicode)]
        private static extern IntPtr doGetNamedConst(IntPtr sdyalog, int val);

        [DllImport("Host", CharSet = CharSet.Unicode)]
        private static extern IntPtr doSaveEventDictionary(IntPtr sdyalog, int idx, IntPtr handle);

        [DllImport("Host", CharSet = CharSet.Unicode)]
        private static extern IntPtr doSyncFreeWeakReferences(IntPtr sdyalog, IntPtr[] weaks, int count);

        [DllImport("Host", CharSet = CharSet.Unicode)]
        private static extern void docoalesce(IntPtr sdyalog, IntPtr val);

        /// <summary>
        /// Returns 0 on success, which is what copy_out tests for.
        /// </summary>
        [DllImport("Host", CharSet = CharSet.Unicode)]
        private static extern int do_copy_out(IntPtr sdyalog, IntPtr p, IntPtr dst, ELTYPE eltype);
        /// <summary>
        /// The decimal travels as UTF-8 text; setDecimal formats it with en-GB culture before the
        /// call.
        /// </summary>
        [DllImport("Host", CharSet = CharSet.Unicode)]
        private static extern int doStringToDecf(IntPtr sdyalog, IntPtr p, int index, IntPtr utf8);
        /// <summary>
        /// Writes the decimal's UTF-8 text into the caller's buffer and returns the number of bytes
        /// written.
        /// </summary>
        [DllImport("Host", CharSet = CharSet.Unicode)]
        private static extern int doDecfToString(IntPtr sdyalog, IntPtr p, int index, IntPtr utf8);

        // Local refs

        /*
         * These functions makes refcounting entirely irrelevant from C#-side
         * They are also noops in the APL-C process
         */
        [DllImport("Host", CharSet = CharSet.Unicode)]
        private static extern void regp(IntPtr sdyalog, IntPtr lp);
        [DllImport("Host", CharSet = CharSet.Unicode)]
        private static extern void remp_free(IntPtr sdyalog, IntPtr lp);
        [DllImport("Host", CharSet = CharSet.Unicode)]
        private static extern IntPtr regp_alloc(IntPtr sdyalog);
        [DllImport("Host", CharSet = CharSet.Unicode)]
        private static extern void gerp(IntPtr sdyalog, IntPtr lp);
        [DllImport("Host", CharSet = CharSet.Unicode)]
        private static extern void cutp(IntPtr sdyalog, IntPtr lp);
        [DllImport("Host", CharSet = CharSet.Unicode)]
        private static extern IntPtr get_pp(IntPtr sdyalog, IntPtr lp, int[] index, int length);
        /// <summary>
        /// inc is marshalled as a 4-byte Win32 BOOL.
        /// </summary>
        [DllImport("Host", CharSet = CharSet.Unicode)]
        private static extern IntPtr set_pp(IntPtr sdyalog, IntPtr lp, int[] index, int length, IntPtr p, [MarshalAs(UnmanagedType.Bool)] bool inc);

        [DllImport("Host", CharSet = CharSet.Unicode)] private static extern double doGetNumber(IntPtr workspace, IntPtr addr, int index);
        [DllImport("Host", CharSet = CharSet.Unicode)] private static extern IntPtr doGetObject(IntPtr workspace, IntPtr addr);

        [DllImport("Host", CharSet = CharSet.Unicode)]
        private static extern int doMinMax(IntPtr sdyalog, IntPtr ptr, out int min, out int max);


        // Callbacks

        [DllImport("Host", CharSet = CharSet.Unicode)]
        private static extern int doCreateInstance(IntPtr sdyalog, IntPtr thunks, int idx_class, IntPtr handle);

        [DllImport("Host", CharSet = CharSet.Unicode)]
        private static extern void doOutputStatusMessage(IntPtr sdyalog, int tabs, IntPtr msg, int flags);

        /// <summary>
        /// The argument array is converted by the custom marshaler type named in Interop, and argc
        /// is passed separately.
        /// </summary>
        [DllImport("Host", CharSet = CharSet.Unicode)]
        private static extern int doRunLX(IntPtr sdyalog, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Telsalin.CoreBridge.Interop+wchar_t+ArrayMarshaler")] string[] args, int argc);

        /// <summary>
        /// The setting value comes back as a native wchar_t string pointer, which GetSetting reads
        /// with Interop.wchar_t.ToString.
        /// </summary>
        [DllImport("Host", CharSet = CharSet.Unicode)]
        private static extern int doGetSetting(IntPtr sdyalog, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Telsalin.CoreBridge.Interop+wchar_t+Marshaler")] string name, out IntPtr value);

        [DllImport("Host", CharSet = CharSet.Unicode)]
        private static extern void doGetVersion(IntPtr sdyalog, out uint v1, out uint v2, out uint v3);

        [DllImport("Host", CharSet = CharSet.Unicode)]
        private static extern void doSaveTypeBuilder(IntPtr sdyalog, IntPtr handle, int idx);

        [DllImport("Host", CharSet = CharSet.Unicode)]
        private static extern IntPtr doFindTypeBuilder(IntPtr sdyalog, int idx, string name);

        [DllImport("Host", CharSet = CharSet.Unicode)]
        static extern nint doGetSavedInterface(nint sdyalog, IntPtr ns, IntPtr nsr);

        #endregion

        private int Syserror => this.syserror_;

        // Track syserror that maybe came from the last API call.
        // This maps to the HadSyserror API

        internal void CheckSyserror()
        {
            // Rethrows the recorded syserror wrapped in TelsalinHadSyserrorException, so callers
            // stop before sending any new request.
            if (SyserrorException != null)
            {
                throw new TelsalinHadSyserrorException(SyserrorException);
            }
        }

        public Workspace(IntPtr sdyalog_)
        {
            this.sdyalog = sdyalog_;
        }

        internal void CheckThreadAccess()
        {

        }

        // Return TRUE to continue
        internal Boolean ProcessSyncToken(IntPtr token)
        {
            return true;
        }

        // Store a new request. This is also used by the simple call function
        // That need not unbox it's return-value.
        internal ThreadMap AddRequest(SyncState state, ThreadMap map)
        {
            // The native call returns a new map pointer, which is wrapped in a fresh ThreadMap
            // that keeps the original _fn; callers must go on with the returned map, not the one
            // they passed in.
            return new ThreadMap(this, doAddRequest(this.sdyalog, state, map.get_ptr()), map._fn);
        }

        // Process return-codes form a syncronous call (or blocking!).
        // This returns an exception to be thrown. This way this function too
        // Can remove commond syscode-related errors

        internal Exception CheckErrors(ThreadMap map, string Name)
        {
            // Sources are checked in order and a later one replaces an earlier one: the SYNC_ERROR
            // code, then a pending map exception, then a syserror. For example, a map in
            // SYNC_ERROR with METHODNOTFOUND and syserror 5 yields TelsalinSyserrorException(5),
            // not the MissingMethodException.
            Exception e = null;
            if (map.state == SyncState.SYNC_ERROR)
            {
                switch (map.error)
                {
                    case (int)SyncError.SYNC_ERROR_OBJECTNOTFOUND:
                        // Object-not-found becomes an error only when a result type was requested;
                        // otherwise this case leaves e null.
                        if (map.RsltType != null)
                        {
                            e = new Exception("Attempt to use object out of scope");
                        }
                        break;
                    case (int)SyncError.SYNC_ERROR_METHODNOTFOUND:
                        e = new MissingMethodException("Method not found " + Name);
                        break;
                    default:
                        e = new Exception("Generic Telsalin APL runtime error: " + Name);
                        break;
                }
            }

            if (map.exception != null)
            {
                e = map.exception;
                // The map's exception is cleared once taken, so a later check of the same map does
                // not return it again.
                map.exception = null;
            }

            if (map.syserror != 0)
            {
                var syserr = new TelsalinSyserrorException(map.syserror);
                // Recording the exception here is what makes the next CheckSyserror throw.
                this.SyserrorException = syserr;
                e = syserr;
                this.syserror_ = map.syserror;
            }

            return e;
        }

        // Test call from the main thread only!

        internal object CallNow(ThreadMap map)
        {
            // The native call returns a GC handle, and GCHANDLE.Destroy's return value is used as
            // the call's result object.
            return GCHANDLE.Destroy(doCallNow(this.sdyalog, map.get_ptr()));
        }

        // Perform a syncronous call. This will block the calling thread until the operation
        // completes.
        internal object SyncCall(int idx, int idx_class, string Name, string PropName, int nargs, object args, Type RsltType, Boolean weaks)
        {
            // Fails fast if an earlier call left a syserror recorded.
            CheckSyserror();
            // Let's first see if we're in the main thread.
            ThreadMap map =
                new ThreadMap(this,
                null,
                null,
                null,
                idx,
                idx_class,
                weaks,
                Name,
                PropName,
                RsltType,
                args,
                nargs);
            var map2 = AddRequest(SyncState.SYNC_RUNMETHOD, map);
            // Read before the call so the handle can be released afterwards on both the
            // main-thread path and the waiting path.
            var RsltType_ptr = map2.RsltType_ptr;
            object rslt;
            // Main-isle, only valid while one thread is blocking.
            if (map2.get_on_main_thread())
            {
                // On the main thread the request runs directly. The result handle is released and
                // the map is restarted as SYNC_FINISHED before any error is thrown, so this
                // cleanup also happens on the error path.
                rslt = CallNow(map2);
                var this_e = CheckErrors(map2, Name);
                GCHANDLE.Destroy(RsltType_ptr);
                map2.Restart(SyncState.SYNC_FINISHED);
                if (this_e != null)
                {
                    throw this_e;
                }
            }
            else
            {
                // Other threads block here until the request completes; the wait returns the
                // result.
                rslt = ThreadSync.Wait(this, map2);
                GCHANDLE.Destroy(RsltType_ptr);
            }

            return rslt;
        }

        internal Boolean GetFunctionInfo(IntPtr p, out string name, out int inst, out int cls)
        {
            name = null;
            inst = 0;
            cls = 0;

            int count;
            // A fixed 256-byte unmanaged buffer, whose size is passed to the native call as the
            // limit.
            var addr = Marshal.AllocHGlobal(256);
            count = doGetFunctionInfo(this.sdyalog, p, addr, 256, out inst, out cls);

            if (count != 0)
            {
                // Decodes exactly count bytes as UTF-8 instead of looking for a terminator.
                name = addr.PtrToStringUTF8(count);
            }

            // Freed on both the found and the not-found path; the method returns true only when a
            // name was written.
            Marshal.FreeHGlobal(addr);
            return count != 0;
        }

        // Return TRUE if p is a bound
        internal int MinMax(IntPtr p, out int min, out int max)
        {
            // Passes the native return code straight through, along with the two out values.
            return doMinMax(this.sdyalog, p, out min, out max);
        }

        // Create an APL-pointer for the named constant APL.ZILDE etc.
        public System.IntPtr Constant(POCKET_CONSTANTS which)
        {
            return doGetNamedConst(this.sdyalog, (int)which);
        }

        // Load a string into the APL-memory (this sets a local reference)
        public System.IntPtr StringToPock(string s)
        {
            IntPtr r = new IntPtr();
            // A null string maps to the NC_NULL constant and an empty string to NC_CZILDE, so only
            // non-empty strings are copied into APL memory.
            if (s == null)
            {
                r = Constant(POCKET_CONSTANTS.NC_NULL);
            }
            else
            {
                int l = s.Length;
                if (l == 0)
                {
                    r = Constant(POCKET_CONSTANTS.NC_CZILDE);
                }
                else
                {
                    // The UTF-8 copy lives only for the duration of the native call and is freed
                    // right after it.
                    IntPtr pStr = s.StringToCoTaskMemUTF8();
                    r = doStringToPock(this.sdyalog, pStr);
                    Marshal.FreeCoTaskMem(pStr);
                }
            }
            return r;
        }

        // This sets a barricade-protected decimal DECF struct
        public void setDecimal(IntPtr p, int index, Decimal d)
        {

            // en-GB culture fixes the decimal separator to '.', so 1234.5m is sent as "1234.5"
            // whatever the current thread culture is.
            var s = d.ToString(System.Globalization.CultureInfo.CreateSpecificCulture("en-GB"));
            IntPtr utf8 = Marshal.StringToCoTaskMemUTF8(s);
            doStringToDecf(this.sdyalog, p, index, utf8);
            Marshal.FreeCoTaskMem(utf8);
        }

        public Decimal getDecimal(IntPtr p, int index)
        {
            // The buffer is pinned so its address stays fixed while the native code writes up to
            // the returned byte count into it.
            byte[] a = new byte[64];

            GCHandle handle = GCHandle.Alloc(a, GCHandleType.Pinned);
            int utf8_count = 0;
            utf8_count = doDecfToString(this.sdyalog, p, index, handle.AddrOfPinnedObject());
            handle.Free();

            var s = System.Text.Encoding.UTF8.GetString(a, 0, utf8_count);
            // Parsed with the same en-GB culture; only a sign, a decimal point and an exponent are
            // accepted, so "-1.5E3" yields -1500 while group separators fail to parse.
            return Decimal.Parse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, System.Globalization.CultureInfo.CreateSpecificCulture("en-GB"));
        }

        internal IntPtr getnamespace(IntPtr handle, IntPtr type)
        {
            return doObjectToNamespace(this.sdyalog, handle, type);
        }

        public void setexception(IntPtr handle)
        {
            doSaveException(this.sdyalog, handle);
        }

        public IntPtr getarray(ELTYPE eltype, int[] dims, IntPtr data, ELTYPE datatype)
        {
            // The rank is taken from the length of dims; for example, dims {2, 3} sends rank 2
            // with both bounds.
            var r = dogetarray(this.sdyalog, (int)eltype, dims.Length, dims, data, (int)datatype);
            // A result that is not a pointer holds an error code, which is turned into a
            // TelsalinErrorException.
            if (!r.IsPtr())
            {
                throw new TelsalinErrorException((Error)(int)r);
            }
            return r;
        }

        // Create a pointer to APL number containing the value of val.

        public System.IntPtr scalnum(int val)
        {
            return doscalnum(this.sdyalog, val);
        }

        // Method to retireve whole dictionary
        public void SaveEventDictionary(Int32 idx, IntPtr handle)
        {
            doSaveEventDictionary(this.sdyalog, idx, handle);
        }

        /// <summary>
        /// Static and taking its own handle, so it can be called without a Workspace instance.
        /// </summary>
        public static void SyncFreeWeakReferences(IntPtr sdyalog, IntPtr[] weaks, Int32 count)
        {
            doSyncFreeWeakReferences(sdyalog, weaks, count);
        }

        // The intrinsic, with left on the stack -- very low-level!

        public Boolean coalesce(APLValue pp)
        {
            // Returns true whatever the native call did.
            docoalesce(this.sdyalog, pp);
            return true;
        }

        internal Boolean copy_out(IntPtr p, IntPtr dst, ELTYPE eltype)
        {
            // Converts the native 0-on-success code into a Boolean.
            return do_copy_out(this.sdyalog, p, dst, eltype) == 0;
        }

        // Dequeue a local reference from APLs object-heap

        internal void remp_free(IntPtr lp)
        {
            // Calls the imported overload with the same name; the extra sdyalog argument selects
            // it.
            remp_free(this.sdyalog, lp);
        }

        // Enqueue a local reference from APLs object-heap

        internal IntPtr regp_alloc()
        {
            return regp_alloc(this.sdyalog);
        }

        internal void cutp(IntPtr lp)
        {
            cutp(this.sdyalog, lp);
        }

        // Get the pointer at index in a object.
        // DOES not make an increment of the refcount of that object

        internal APLPointer get_pp(APLValue lp, int[] index, int length)
        {
            return get_pp(this.sdyalog, lp, index, length);
        }

        // Set the element pointere at a given index
        // God help us if we accidentally increments the refcount!

        internal APLPointer set_pp(APLValue lp, int[] index, int length, APLValue p, Boolean inc)
        {
            return set_pp(this.sdyalog, lp, index, length, p, inc);
        }

        internal double doGetNumber(APLValue addr, int index)
        {
            return doGetNumber(this.sdyalog, addr, index);
        }

        internal APLValue doGetObject(APLValue addr)
        {
            return doGetObject(this.sdyalog, addr);
        }

        internal IntPtr doGetSavedInterface(IntPtr ns, IntPtr addr)
        {
            return doGetSavedInterface(sdyalog, ns, addr);
        }

        // Create a pock to an instance. target is a object
        internal Int32 CreateInstance(APLValue thunks, Int32 idx_class, Object target)
        {
            // Builds a map carrying the target object and thunks, then polls Wait until the native
            // side marks the instance done; the index is read before the map is set to
            // SYNC_REMOVE.
            CheckSyserror();
            var user_map = new ThreadMap(this, null,
                    target,
                    thunks,
                    0, idx_class, false, null, null, null, null, 0);

            var map2 = AddRequest(SyncState.SYNC_DO_GETINSTANCE, user_map);

            while (map2.state != SyncState.SYNC_DONE_GETINSTANCE)
                map2.Wait();

            var r = map2.get_idx();
            map2.state = SyncState.SYNC_REMOVE;

            return r;
        }

        internal Int32 LoadWorkspace(TelsalinLoad load)
        {
            // Waits until the template request reaches SYNC_DONE_GETTEMPLATE, then returns the
            // idx_class already held by load rather than anything read from the map.
            IntPtr template = load.ptr;
            CheckSyserror();
            // This can always be called, returning an object-index if
            // the requested version matches =]
            var map2 = AddRequest(SyncState.SYNC_DO_GETTEMPLATE,
                                    new ThreadMap(this, null, null,
                                    template, 0, 0, false, null, null, null, null, 0));


            while (map2.state != SyncState.SYNC_DONE_GETTEMPLATE)
                map2.Wait();

            return load.idx_class;
        }

        // Start RunLX with a list of arguments. LX is evaluated but result is/can be displayed.

        internal Int32 RunLX(String[] args)
        {
            // Running on POST is not thread-safe but owing to chicken/egg-problem this is
            // the best we can do for now. Maybe we should do this in another thread?

            return doRunLX(this.sdyalog, args, args.Length);
        }

        internal string GetSetting(string name)
        {
            // The value comes back through the out pointer and is converted from wchar_t.
            doGetSetting(this.sdyalog, name, out IntPtr s);
            return Interop.wchar_t.ToString(s);
        }

        internal string VersionString
        {
            get
            {
                // The three parts are joined with dots, for example 18, 2, 0 gives "18.2.0".
                doGetVersion(this.sdyalog, out uint v1, out uint v2, out uint v3);
                var build = new System.Text.StringBuilder();
                build.AppendFormat("{0}.{1}.{2}", (int)v1, (int)v2, (int)v3);

                return build.ToString();
            }
        }

        internal void OutputStatusMessage(string msg, int tabs, int flags)
        {
            // Marshal
            var s = wchar_t.FromString(msg);
            // The wchar_t buffer made from msg is freed once the native call returns.
            doOutputStatusMessage(this.sdyalog, tabs, s, flags);
            Free(s);
        }

        internal void SaveTypeBuilder(TypeBuilder builder, int idx)
        {
            // The builder is wrapped in a GC handle that is passed to native code by index and not
            // freed here; FindTypeBuilder turns a handle the native side returns back into the
            // builder.
            var handle = GCHANDLE.Create(builder);
            doSaveTypeBuilder(this.sdyalog, handle, idx);
        }

        internal TypeBuilder FindTypeBuilder(int idx, string name)
        {
            return GCHANDLE.Object<TypeBuilder>(doFindTypeBuilder(this.sdyalog, idx, name));
        }

        // Output a error-message back to APL

        internal void OutputErrorString(string msg, int tabs)
        {
            // Error messages use flags value 2 and info messages use 1; the overloads without tabs
            // pass 0.
            this.OutputStatusMessage(msg, tabs, 2);
        }

        internal void OutputErrorString(string msg)
        {
            this.OutputErrorString(msg, 0);
        }

        internal void OutputInfoString(string msg, int tabs)
        {
            this.OutputStatusMessage(msg, tabs, 1);
        }

        internal void OutputInfoString(string msg)
        {
            this.OutputInfoString(msg, 0);
        }
    }
}
