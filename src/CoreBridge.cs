using System;
using System.Linq;
using System.Reflection;                  // runtime access to verious type
using System.IO;
using System.Runtime.InteropServices;     // Marshal objects
using System.Collections.Generic;
using System.Runtime.Loader;
using System.Diagnostics.CodeAnalysis;
using Telsalin.CoreBridge.Exceptions;

namespace Telsalin.CoreBridge
{
    /// <summary>
    /// Entry points used by the native host: start-up, test start-up, thunk table and fatal error
    /// reporting.
    /// </summary>
    public class CoreBridge
    {
        internal static AssemblyLoadContext hostedLoadContext_;


        public delegate int InitForTesting_delegate(
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Telsalin.CoreBridge.Interop+wchar_t+Marshaler")]
            string dws);


        public delegate void install_delegate(nint d);

        [DllImport("telsalin190_64_unicode.dll", CharSet = CharSet.Unicode)]
        #pragma warning disable SYSLIB1054

        private static extern nint doInitForTesting(string dws, nint fns, int count);

        #pragma warning restore

        [DllImport("Host", CharSet = CharSet.Unicode)]
        #pragma warning disable SYSLIB1054
        private static extern void report_fatal_exeception(string msg, string stack);

        #pragma warning restore

        /// <summary>
        /// Runs when the load context unloads, dropping cached members and the resolver hook so
        /// they do not hold the context.
        /// </summary>
        [SuppressMessage("Reliability", "CA2013:Do not use ReferenceEquals with value types", Justification = "We could reimplement this, but it isn't required")]
        private static void CoreBridge_Unloading(AssemblyLoadContext context)
        {

            MemberCache.Clear();
            AssemblyResolver.Detach();
        }

        internal static void AttemptToUnloadEmittedLibraries()
        {
            // Actively force the GC into running
            GC.Collect();
        }
        internal static string DomainName
        {
            get { return ""; }
        }

        /// <summary>
        /// Relative paths are made absolute first; a bare file name is taken from this assembly's
        /// directory.
        /// </summary>
        internal static Assembly LoadFrom(string file)
        {
            string p;
            // NetCore doesn't deal very well with relative path names, so we have to turn them into full path names
            if (string.IsNullOrEmpty(Path.GetDirectoryName(file)))
            {
                // if there is no directory specified, assume the APL one (the same as the CLR core)
                p = Path.Join(Location, file);
            }
            else {
                p = Path.GetFullPath(file);
            }

            return Assembly.LoadFrom(p);
        }

        internal static Assembly Load(string name)
        {
            return Assembly.Load(name);
        } 

        private static AssemblyLoadContext AssemblyLoadContextForObject(object obj)
        {
            return AssemblyLoadContext.GetLoadContext(obj.GetType().Assembly);
        }

        private static AssemblyLoadContext AssemblyLoadContextForObject() 
        {
            return AssemblyLoadContext.GetLoadContext(Assembly.GetExecutingAssembly());
        }

        private static AssemblyLoadContext AssemblyLoadContextForObject(nint handle)
        {
            return AssemblyLoadContextForObject(GCHANDLE.Object(handle));
        }

        /// <summary>
        /// Any exception from ToString is turned into its inner message and returned as the string,
        /// so the result is always ENONE.
        /// </summary>
        internal static Error doToString(Workspace workspace, object obj, Type type, LOCALP lp)
        {
            string s;

            // Due to the fact that ToString is always callable, we don't want to throw an exception.
            try {
                if (type == null) {
                    type = obj.GetType();
                }

                MethodInfo m = type.GetMethod("ToString", Type.EmptyTypes);

                s = (string)m.Invoke(obj, null);
            }
            catch (Exception e) {
                s = e.GetInnerException().Message;
            }

            lp.stringtopock(s);

            return Error.ENONE;
        }

        internal static Error doToString(Workspace workspace, nint handle, nint type, nint plp)
        {
            var thandle = GCHANDLE.GetObjectAndType(handle, type);
            var lp = new LOCALP(workspace, plp);

            return doToString(workspace, thandle.o, thandle.t, lp);

        }

        internal static void doGetVersion(Workspace workspace, nint plp)
        {
            new LOCALP(workspace, plp).stringtopock(workspace.VersionString);
        }

        // router for loading assemblies occurs here
        // with the call back to InitCoreBridge to fill in the remainder of the
        // thunks, since we don't want to require that the CoreBridge assembly
        // and the Host assembly be loaded and have the resolver
        // fully accessible.

        private static nint SaveDelegate(Delegate del)
        {
            dDelegates.Add(del);
            return Marshal.GetFunctionPointerForDelegate(del);
        }
        private static List<Delegate> dDelegates;
        private static Thunks thunks;
        private static nint iThunks_;


        internal static string NetVersion {
            get {
                return String.Format("{0}.{1}", System.Environment.Version.Major, System.Environment.Version.Minor);
            }
        }

        // This call is invoked in the default AppContext
        // when running NUNIT tests.
        //
        // This doesn't result in a full initialization,
        // because there is no full SALT interpreter infrastructure
        // available.
        public static Interpreter InitForTesting(string dws)
        {
            Interpreter I = new Interpreter()
            {
                SingleThreaded = true
            };

            I.AddSetting("MAXWS", "128Mb");
            I.DllPath = Environment.GetEnvironmentVariable("OBJDIR") + "/" + HostLoader.InterpreterName;
            I.DeleteOnUnload = false;
            I.InitForTesting(dws);
            return I;
        }

        private static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            System.Exception e = (System.Exception)args.ExceptionObject;

            // Passes the message and stack of any unhandled managed exception to the host.
            report_fatal_exeception(e.Message, e.StackTrace);
        }

        /// <summary>
        /// Initialize CoreBridge.dll , setting up the thunks
        /// </summary>
        /// <returns></returns>
        public static nint InitCoreBridge()
        {
            AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler;

            return CoreBridge.GetThunks();
        }

        /// <summary>
        /// Reloads this assembly into the default context and runs InitCoreBridge there, so the
        /// thunks point at code in that context.
        /// </summary>
        public static nint LoadInDefaultContext()
        {
            nint thunks;

            hostedLoadContext_ = AssemblyLoadContext.Default;

            Assembly a = hostedLoadContext_.LoadFromAssemblyPath(Assembly.GetExecutingAssembly().Location);
            Type t = a.GetType("Telsalin.CoreBridge.CoreBridge");

            // Called by reflection because the type loaded into the default context is distinct
            // from this one.
            thunks = (nint)t.GetMethod("InitCoreBridge").Invoke(null, null);

            AttemptToUnloadEmittedLibraries();

            AppContext.SetSwitch("Lokad.ILPack.AssemblyGenerator.ReplaceCoreLibWithNetStandard", true);
            return thunks;
        }

 
        internal static string CodeBase 
        { 
            get { return typeof(CoreBridge).Assembly.LocalCodeBase(); } 
        }

        internal static string Location { get { return Path.GetDirectoryName(CodeBase); } }
        
        /// <summary>
        /// Built once: the table is cached in iThunks_, so later calls return the same unmanaged
        /// block without rebuilding delegates.
        /// </summary>
        internal static nint GetThunks()
        {
            if (iThunks_ == IntPtr.Zero)
            {
                HostLoader.Init();
                AssemblyResolver.Attach();
                dDelegates = new List<Delegate>();
                thunks.LoadAssemblies = CoreBridge.SaveDelegate(new Delegates.LoadAssemblies_delegate(Delegates.LoadAssemblies));
                thunks.IsType = CoreBridge.SaveDelegate(new Delegates.IsType_delegate(Delegates.IsType));
                thunks.IsMember = CoreBridge.SaveDelegate(new Delegates.IsMember_delegate(Delegates.IsMember));
                thunks.IsNamespace = CoreBridge.SaveDelegate(new Delegates.IsNamespace_delegate(Delegates.IsNamespace));
                thunks.GetProperty = CoreBridge.SaveDelegate(new Delegates.GetProperty_delegate(Delegates.GetProperty));
                thunks.doToString = CoreBridge.SaveDelegate(new Delegates.doToString_delegate(Delegates.doToString));
                thunks.ExecuteMethod = CoreBridge.SaveDelegate(new Delegates.ExecuteMethod_delegate(Delegates.ExecuteMethod));
                thunks.GetMethodDisplayForm = CoreBridge.SaveDelegate(new Delegates.GetMethodDisplayForm_delegate(Delegates.GetMethodDisplayForm));
                thunks.GetConstructors = CoreBridge.SaveDelegate(new Delegates.GetConstructors_delegate(Delegates.GetConstructors));
                thunks.GetField = CoreBridge.SaveDelegate(new Delegates.GetField_delegate(Delegates.GetField));
                thunks.GetExceptionMessage = CoreBridge.SaveDelegate(new Delegates.GetExceptionMessage_delegate(Delegates.GetExceptionMessage));
                thunks.CallDispose = CoreBridge.SaveDelegate(new Delegates.CallDispose_delegate(Delegates.CallDispose));
                thunks.Destroy = CoreBridge.SaveDelegate(new Delegates.Destroy_delegate(Delegates.Destroy));
                thunks.SenseSearch = CoreBridge.SaveDelegate(new Delegates.SenseSearch_delegate(Delegates.SenseSearch));
                thunks.GetMembers = CoreBridge.SaveDelegate(new Delegates.GetMembers_delegate(Delegates.GetMembers));
                thunks.delObjectToPock = CoreBridge.SaveDelegate(new Delegates.delObjectToPock_delegate(Delegates.delObjectToPock));
                thunks.delPockToType = CoreBridge.SaveDelegate(new Delegates.delPockToType_delegate(Delegates.delPockToType));
                thunks.CreateTelsalinException = CoreBridge.SaveDelegate(new Delegates.CreateTelsalinException_delegate(Delegates.CreateTelsalinException));
                thunks.SetProperty = CoreBridge.SaveDelegate(new Delegates.SetProperty_delegate(Delegates.SetProperty));
                thunks.SetField = CoreBridge.SaveDelegate(new Delegates.SetField_delegate(Delegates.SetField));
                thunks.GetNthStackSection = CoreBridge.SaveDelegate(new Delegates.GetNthStackSection_delegate(Delegates.GetNthStackSection));
                thunks.NameIsEvent = CoreBridge.SaveDelegate(new Delegates.NameIsEvent_delegate(Delegates.NameIsEvent));
                thunks.ReleaseSemaphore = CoreBridge.SaveDelegate(new Delegates.ReleaseSemaphore_delegate(Delegates.ReleaseSemaphore));
                thunks.EnumeratorCreate = CoreBridge.SaveDelegate(new Delegates.EnumeratorCreate_delegate(Delegates.EnumeratorCreate));
                thunks.EnumeratorGetNext = CoreBridge.SaveDelegate(new Delegates.EnumeratorGetNext_delegate(Delegates.EnumeratorGetNext));
                thunks.EnumeratorGetAll = CoreBridge.SaveDelegate(new Delegates.EnumeratorGetAll_delegate(Delegates.EnumeratorGetAll));
                thunks.SetEventHandlerWeak = CoreBridge.SaveDelegate(new Delegates.SetEventHandlerWeak_delegate(Delegates.SetEventHandlerWeak));
                thunks.RunOperator = CoreBridge.SaveDelegate(new Delegates.RunOperator_delegate(Delegates.RunOperator));
                thunks.GetClassTree = CoreBridge.SaveDelegate(new Delegates.GetClassTree_delegate(Delegates.GetClassTree));
                thunks.FindNetDefaultProp = CoreBridge.SaveDelegate(new Delegates.FindNetDefaultProp_delegate(Delegates.FindNetDefaultProp));
                thunks.NewWorkspace = CoreBridge.SaveDelegate(new Delegates.NewWorkspace_delegate(Delegates.NewWorkspace));
                thunks.FinalizeWorkspace = CoreBridge.SaveDelegate(new Delegates.FinalizeWorkspace_delegate(Delegates.FinalizeWorkspace));
                thunks.NewNamespace = CoreBridge.SaveDelegate(new Delegates.NewNamespace_delegate(Delegates.NewNamespace));
                thunks.FinalizeNamespace = CoreBridge.SaveDelegate(new Delegates.FinalizeNamespace_delegate(Delegates.FinalizeNamespace));
                thunks.DupHandle = CoreBridge.SaveDelegate(new Delegates.DupHandle_delegate(Delegates.DupHandle));
                thunks.EmitFunction = CoreBridge.SaveDelegate(new Delegates.EmitFunction_delegate(Delegates.EmitFunction));
                thunks.NewCoreExe = CoreBridge.SaveDelegate(new Delegates.NewCoreExe_delegate(Delegates.NewCoreExe));
                thunks.EmitField = CoreBridge.SaveDelegate(new Delegates.EmitField_delegate(Delegates.EmitField));
                thunks.CallBaseConstructor = CoreBridge.SaveDelegate(new Delegates.CallBaseConstructor_delegate(Delegates.CallBaseConstructor));
                thunks.GetTypeFlags = CoreBridge.SaveDelegate(new Delegates.GetTypeFlags_delegate(Delegates.GetTypeFlags));
                thunks.IsInterfaceMethod = CoreBridge.SaveDelegate(new Delegates.IsInterfaceMethod_delegate(Delegates.IsInterfaceMethod));
                thunks.FindOverrideTargets = CoreBridge.SaveDelegate(new Delegates.FindOverrideTargets_delegate(Delegates.FindOverrideTargets));
                thunks.CreateTypedDelegate = CoreBridge.SaveDelegate(new Delegates.CreateTypedDelegate_delegate(Delegates.CreateTypedDelegate));
                thunks.GetMyType = CoreBridge.SaveDelegate(new Delegates.GetMyType_delegate(Delegates.GetMyType));
                thunks.CreateNetThread = CoreBridge.SaveDelegate(new Delegates.CreateNetThread_delegate(Delegates.CreateNetThread));
                thunks.FindBaseConstructorMatch = CoreBridge.SaveDelegate(new Delegates.FindBaseConstructorMatch_delegate(Delegates.FindBaseConstructorMatch));
                thunks.FindPropMatch = CoreBridge.SaveDelegate(new Delegates.FindPropMatch_delegate(Delegates.FindPropMatch));
                thunks.DumpObjectsToPocket = CoreBridge.SaveDelegate(new Delegates.DumpHandlesToPocket_delegate(Delegates.DumpHandlesToPocket));
                thunks.CreateException = CoreBridge.SaveDelegate(new Delegates.CreateException_delegate(Delegates.CreateException));
                thunks.GetTypeOf = CoreBridge.SaveDelegate(new Delegates.GetTypeOf_delegate(Delegates.GetTypeOf));
                thunks.Cast = CoreBridge.SaveDelegate(new Delegates.Cast_delegate(Delegates.doCast));
                thunks.OutputDebugText = CoreBridge.SaveDelegate(new Delegates.OutputDebugText_delegate(Delegates.OutputDebugText));
                thunks.doGetVersion = CoreBridge.SaveDelegate(new Delegates.doGetVersion_delegate(Delegates.doGetVersion));
                thunks.GetGenericParameters = CoreBridge.SaveDelegate(new Delegates.GetGenericParameters_delegate(Delegates.GetGenericParameters));
                thunks.GetGenericArgument = CoreBridge.SaveDelegate(new Delegates.GetGenericArgument_delegate(Delegates.GetGenericArgument));
                thunks.GetGenericParameter = CoreBridge.SaveDelegate(new Delegates.GetGenericParameter_delegate(Delegates.GetGenericParameter));
                thunks.ConstructType = CoreBridge.SaveDelegate(new Delegates.ConstructType_delegate(Delegates.ConstructType));
                thunks.UpdateBaseType = CoreBridge.SaveDelegate(new Delegates.UpdateBaseType_delegate(Delegates.UpdateBaseType));
                thunks.UpdateInterfaces = CoreBridge.SaveDelegate(new Delegates.UpdateInterfaces_delegate(Delegates.UpdateInterfaces));
                thunks.MakeGenericFunction = CoreBridge.SaveDelegate(new Delegates.MakeGenericFunction_delegate(Delegates.MakeGenericFunction));
                thunks.GetOverloadTypes = CoreBridge.SaveDelegate(new Delegates.GetOverloadTypes_delegate(Delegates.GetOverloadTypes));
                // Set last, after every pointer is filled, so the host sees a complete table.
                thunks.is_valid = 1;

                // The block comes from AllocHGlobal and is never freed here; it lives for the life
                // of the process.
                iThunks_ = Marshal.AllocHGlobal(Marshal.SizeOf<Thunks>(thunks));
                Marshal.StructureToPtr(thunks, iThunks_, false);
            }
            return iThunks_;

        }
    }
}
