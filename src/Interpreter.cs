/*
 * Owns one native interpreter library loaded through the Host entry points. It builds a command
 * line from settings, loads either the library at DllPath or a uniquely named temporary copy, and
 * wraps the returned session pointer in a Workspace. Its boolean switches live as bits in one
 * EngineFlags value that is passed whole to the loader. A lock-protected instance count tracks
 * objects created in the workspace; when the count returns to zero with UnloadWhenEmpty set, the
 * library is unloaded and, if DeleteOnUnload is set, its file is deleted. With SingleThreaded set,
 * Unload and instance creation throw on any thread other than the owning one.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Linq;
using System.IO;
using System.Threading;

using Telsalin.CoreBridge.Exceptions;
using Telsalin.CoreBridge.ExportStructs;
using Telsalin.CoreBridge.Export;

namespace Telsalin.CoreBridge
{

    public class Interpreter
    {
        [DllImport("Host", CharSet = CharSet.Unicode, EntryPoint = "load_Interpreter")]
        private static extern nint load_Interpreter([MarshalAs(UnmanagedType.LPUTF8Str)] string dll, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))] string cmdline, EngineFlags flags, nint iThunks, ref nint sdyalog, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))] ref string err);

        [DllImport("Host", CharSet = CharSet.Unicode, EntryPoint = "unload_Interpreter")]
        private static extern int unload_Interpreter(nint hDll, int force);

        [DllImport("Host", CharSet = CharSet.Unicode, EntryPoint = "doInitForTesting")]
        private static extern nint doInitForTesting(nint hDll, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))] string dws, nint thunks);

        /// <summary>
        /// Rendered into the loader's command line; created lazily by Settings, so reads through
        /// that property never see null.
        /// </summary>
        private Dictionary<string, string> settings_;
        private string dllpath_;
        private string tmppath_;
        private string defaultdllpath_;
        private string prefix_;
        private nint hDll_;
        internal int instance_count_;
        /// <summary>
        /// Filled by load_Interpreter through a ref argument and handed to the Workspace built
        /// after a successful load.
        /// </summary>
        internal nint sdyalog_;
        internal Workspace workspace_;
        private EngineFlags flags_;

        private bool GetFlag(EngineFlags flag) { return (flags_ & flag) != 0; }
        private void SetFlag(EngineFlags flag, bool val)
        {
            if (val)
                flags_ |= flag;
            else
                flags_ &= ~flag;
        }

        public TelsalinSyserrorException SyserrorException
        {
            get { return this.workspace_?.SyserrorException; }
        }

        internal void OutputStatusString(int tabs, string s)
        {
        }
        internal void OutputStatusString(string s) { this.OutputStatusString(0, s); }
        internal void OutputErrorString(int tabs, string s) { this.OutputStatusString(tabs, s); }
        internal void OutputWarningString(int tabs, string s) { this.OutputStatusString(tabs, s); }
        internal void OutputInfoString(int tabs, string s) { this.OutputStatusString(tabs, s); }

        internal void DisplayException(Exception e, bool and_stack)
        {
            // Walks the InnerException chain outward-in, adding one indent level per exception and
            // one more when a stack trace is shown: with and_stack, the outer exception prints at
            // 0, its trace at 1 and its inner exception at 2.
            int tabs = 0;
            while (e != null)
            {
                var s = e.GetType().ToString();
                if (e.Message != null) s += ": " + e.Message;
                this.OutputErrorString(tabs, s);

                if (and_stack && e.StackTrace != null)
                {
                    tabs += 1;
                    this.OutputErrorString(tabs, "(" + e.StackTrace + ")");
                }
                e = e.InnerException; tabs++;
            }
        }
        private int tid;
        private bool tid_set;
        private void CheckThreadAccess()
        {
            // Enforced only once tid_set is true and SingleThreaded is on; tid is the id of the
            // constructing thread, and Load replaces it with the id of the loading thread.
            if (tid_set && this.SingleThreaded && tid != Thread.CurrentThread.ManagedThreadId)
            {
                throw new Exception("The interpreter can only be accessed on the thread that created it");
            }
        }

        internal nint sdyalog
        {
            get
            {
                return this.sdyalog_;
            }
        }

        public void ShowSession()
        {
        }

        public bool IsLoaded()
        {
            return this.hDll_ != IntPtr.Zero;
        }

        private nint iThunks_;

        private void InternalAddInstance()
        {
            this.CheckThreadAccess();
            // The count changes under the instance lock, so concurrent creates and removals do not
            // lose updates.
            Monitor.Enter(this);
            this.instance_count_++;
            Monitor.Exit(this);
        }

        internal bool InternalRemoveInstance()
        {
            bool unloaded = false;
            Monitor.Enter(this);
            // The count never drops below zero, so surplus removals are ignored.
            if (this.instance_count_ > 0)
            {
                this.instance_count_--;
            }
            if (this.instance_count_ == 0 && this.UnloadWhenEmpty)
            {
                // This unload is not forced, so do_Unload skips it while the workspace reports a
                // syserror; Monitor is re-entrant, so the nested lock taken in do_Unload succeeds
                // on this thread.
                unloaded = do_Unload(false);
            }
            Monitor.Exit(this);
            return unloaded;
        }

        internal EngineFlags Flags
        {
            set { this.flags_ = value; }
            get { return this.flags_; }
        }

        public bool DeleteOnUnload
        {
            set { this.SetFlag(EngineFlags.ENGINE_F_DELETEONUNLOAD, value); }
            get { return this.GetFlag(EngineFlags.ENGINE_F_DELETEONUNLOAD); }
        }

        public bool SingleThreaded
        {
            set { this.SetFlag(EngineFlags.ENGINE_F_SINGLETHREADED, value); }
            get { return this.GetFlag(EngineFlags.ENGINE_F_SINGLETHREADED); }
        }

        public bool UnloadWhenEmpty
        {
            set { this.SetFlag(EngineFlags.ENGINE_F_UNLOADWHENEMPTY, value); }
            get { return this.GetFlag(EngineFlags.ENGINE_F_UNLOADWHENEMPTY); }
        }

        public bool UseConsole
        {
            set { this.SetFlag(EngineFlags.ENGINE_F_CONSOLE, value); }
            get { return this.GetFlag(EngineFlags.ENGINE_F_CONSOLE); }
        }

        public bool AutoOff
        {
            set { this.SetFlag(EngineFlags.ENGINE_F_AUTOOFF, value); }
            get { return this.GetFlag(EngineFlags.ENGINE_F_AUTOOFF); }
        }

        public int InstanceCount
        {
            get { return this.instance_count_; }
        }

        public string DllPath
        {
            set
            {
                if (hDll_ != IntPtr.Zero)
                {
                    // The path is fixed once a library handle exists; Load sets it for a temporary
                    // copy while the handle is still zero.
                    throw new Exception("Cannot change DllPath once the interpreter has been loaded");
                }
                this.dllpath_ = value;
            }
            get
            {
                return this.dllpath_;
            }
        }

        public string Prefix
        {
            set { this.prefix_ = value; }
            get
            {
                if (this.prefix_ != null) return this.prefix_;
                return "";
            }
        }

        private string TmpDir
        {
            set { this.tmppath_ = value; }
            get
            {
                if (this.tmppath_ != null) return this.tmppath_;
                return Path.GetTempPath();
            }
        }

        private string DefaultDllPath
        {
            set { this.defaultdllpath_ = value; }
            get { return this.defaultdllpath_; }
        }

        private string CmdLine
        {
            get
            {
                var s = new StringBuilder();
                foreach (var kvp in this.Settings)
                {
                    // Each setting becomes KEY=VALUE followed by a space, in dictionary
                    // enumeration order.
                    s.Append(kvp.Key + "=" + kvp.Value + " ");
                }
                // When the caller gave no APLCORENAME, one is derived from the library path by
                // swapping its extension, so interp.dll gives interp.aplcore.
                if (this.DllPath != null && !this.Settings.ContainsKey("APLCORENAME"))
                {
                    var aplcore = Path.ChangeExtension(this.DllPath, ".aplcore");
                    s.Append("APLCORENAME=" + aplcore + " ");
                }
                return s.ToString();
            }
        }

        public Dictionary<string, string> Settings
        {
            set { this.settings_ = value; }
            get
            {
                if (this.settings_ == null)
                {
                    this.settings_ = new Dictionary<string, string>();
                }
                return this.settings_;
            }
        }

        public Interpreter
            (
            string path,
            Dictionary<string, string> settings
            )
        {
            // Records the constructing thread, so CheckThreadAccess has an owner before any load.
            this.tid = Thread.CurrentThread.ManagedThreadId;
            this.tid_set = true;
            this.UnloadWhenEmpty = true;
            this.hDll_ = IntPtr.Zero;
            this.DllPath = path;
            // Only a library the interpreter copies itself, because no path was given, is marked
            // for deletion on unload.
            this.DeleteOnUnload = (this.DllPath == null);
            this.Settings = settings;
            this.iThunks_ = CoreBridge.GetThunks();
        }

        public void AddSetting(string key, string value)
        {
            // Removing first makes this an insert-or-replace, where Add alone would throw on an
            // existing key.
            this.Settings.Remove(key);
            this.Settings.Add(key, value);
        }

        public Interpreter
            (
            string path
            )
            : this(path, null)
        {
        }

        public Interpreter()
            : this(null, null)
        {
        }

        internal Interpreter(nint sdyalog) : this(null, null)
        {
            // Wraps an existing session pointer without loading a library, so hDll_ stays zero and
            // IsLoaded reports false.
            this.workspace_ = new Workspace(sdyalog);
        }

        internal static string interpreter_path(string root)
        {
            return Path.Join(Path.GetDirectoryName(root), HostLoader.InterpreterName);
        }

        internal static string FindInterpreter(Assembly launcher)
        {
            string path_to_interpreter;
            // The launcher's directory is tried first, then the directory of this bridge assembly;
            // null means neither holds the file.
            if (launcher != null)
            {
                path_to_interpreter = interpreter_path(launcher.LocalCodeBase());
                if (File.Exists(path_to_interpreter))
                    return path_to_interpreter;
            }
            path_to_interpreter = interpreter_path(CoreBridge.CodeBase);
            if (File.Exists(path_to_interpreter))
                return path_to_interpreter;
            else
                return null;
        }

        private nint Load(Assembly launcher, bool debug, ref string err)
        {
            // With a handle already present, nothing is reloaded and the existing handle is
            // returned.
            if (this.hDll_ == IntPtr.Zero)
            {
                // Added before CmdLine is read below, so it is part of every load's command line.
                this.AddSetting("TELSALIN_NETCORE", "1");
                // Load the interpreter
                // Set the thread id of the loading thread.
                // This will be important if we're running on a single thread
                this.tid = Thread.CurrentThread.ManagedThreadId;
                this.tid_set = true;
                // An explicit path is loaded in place; otherwise the interpreter binary is copied
                // to a fresh file and the copy is loaded.
                if (this.DllPath != null)
                {
                    this.hDll_ = load_Interpreter(this.DllPath, this.CmdLine, this.Flags, this.iThunks_, ref this.sdyalog_, ref err);
                    if (this.hDll_ != IntPtr.Zero)
                    {
                        this.workspace_ = new Workspace(this.sdyalog_);
                    }
                }
                else
                {
                    Guid g = Guid.NewGuid();
                    // The copy is named from Prefix, a new GUID and the interpreter extension
                    // under TmpDir, so repeated loads do not collide.
                    var tmp = Path.Combine(this.TmpDir, this.Prefix + g.ToString() + HostLoader.InterpreterExtension);
                    var dllsrc = this.DefaultDllPath;
                    if (string.IsNullOrEmpty(dllsrc))
                    {
                        dllsrc = FindInterpreter(launcher);
                    }
                    else
                    {
                        // A copy made from a configured default source is kept after unload,
                        // because DeleteOnUnload is cleared here.
                        this.DeleteOnUnload = false;
                    }
                    File.Copy(dllsrc, tmp);
                    // DllPath is set while hDll_ is still zero, which the DllPath setter requires,
                    // and do_Unload later uses it to find the copy to delete.
                    this.DllPath = tmp;
                    this.hDll_ = load_Interpreter(tmp, this.CmdLine, this.Flags, iThunks_, ref this.sdyalog_, ref err);
                    if (this.hDll_ != IntPtr.Zero)
                    {
                        this.workspace_ = new Workspace(this.sdyalog_);
                    }
                    else if (this.DeleteOnUnload)
                    {
                        // Keeps a file carrying the interpreter's own name from being deleted.
                        Assert.IsTrue(() => { return Path.GetFileName(tmp) != HostLoader.InterpreterName; });
                        File.Delete(tmp);
                    }
                }
            }
            return this.hDll_;
        }

        public IntPtr Load(Assembly launcher)
        {
            string err = null;
            return this.Load(launcher, false, ref err);
        }

        private bool do_Unload(bool force)
        {
            bool unloaded = false;
            Monitor.Enter(this);
            // Unless forced, a workspace that has recorded a syserror keeps the library loaded.
            if (this.workspace_ == null || this.workspace_.syserror_ == 0 || force)
            {
                if (hDll_ != IntPtr.Zero)
                {
                    unload_Interpreter(hDll_, force ? 1 : 0);
                    hDll_ = IntPtr.Zero;
                    // The handle is cleared before the deletion, so IsLoaded turns false even if
                    // deleting the file throws; deletion errors are swallowed.
                    try
                    {
                        if (this.DeleteOnUnload)
                        {
                            Assert.IsTrue(() => { return Path.GetFileName(this.DllPath) != HostLoader.InterpreterName; });
                            File.Delete(this.DllPath);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                // Reports success even when no handle was held; clearing UnloadWhenEmpty stops
                // later instance removals from unloading again.
                unloaded = true;
                this.UnloadWhenEmpty = false;
            }
            Monitor.Exit(this);
            return unloaded;
        }

        public bool Unload()
        {
            this.CheckThreadAccess();
            // The public unload always forces, bypassing the syserror check.
            return this.do_Unload(true);
        }

        private static bool CheckStillLoaded(Interpreter interpreter)
        {
            return interpreter == null || interpreter.IsLoaded();
        }

        internal void InitForTesting(string dws)
        {
            string err = null;
            this.Load(null, false, ref err);
            Assert.IsTrue(() => { return this.IsLoaded(); });
            var sapl = doInitForTesting(hDll_, dws, iThunks_);
            // Replaces the workspace built in Load with one around the session returned by the
            // test initialisation.
            workspace_ = new Workspace(sapl);
        }

        internal int CreateInstance(int idx_class, object target)
        {
            // The instance is counted before it is created, so each one needs a matching
            // InternalRemoveInstance before the library can unload when empty.
            this.InternalAddInstance();
            return this.workspace_.CreateInstance(CoreBridge.GetThunks(), idx_class, target);
        }

        internal int LoadWorkspace(Assembly ass, Type type, ISOLATION isolation)
        {
            int idx_class = 0;

            var name = type.FullName;

            var p = new TelsalinLoad();

            var t = typeof(WorkspaceAttribute);
            var attrs = ass.GetCustomAttributes(t, true);
            // Only an assembly carrying exactly one WorkspaceAttribute is loaded; otherwise 0 is
            // returned and the workspace is not called.
            if (attrs.Length == 1)
            {
                WorkspaceAttribute ws = (WorkspaceAttribute)attrs[0];

                p.ass = ass;
                p.type = type;
                p.name = name;
                p.adname = CoreBridge.DomainName;
                p.isolation = isolation;
                p.len = ws._ws.Length;
                p.ws = ws._ws;
                p.thunks = CoreBridge.GetThunks();

                idx_class = this.workspace_.LoadWorkspace(p);
                // Frees the two handles held in the record once the workspace call has returned.
                GCHANDLE.Destroy(p.ass_ptr);
                GCHANDLE.Destroy(p.type_ptr);
            }
            return idx_class;
        }

    }
}
