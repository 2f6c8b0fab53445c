/*
 * Receives calls from the native interpreter and forwards each one to the managed part that does
 * the work: assembly loading, value conversion, method, property, field and operator calls,
 * exceptions, events, enumeration, type inspection and type emission. Every entry point takes a
 * pThis it ignores and the sdyalog pointer, which most of them wrap in a fresh Workspace for that
 * one call. Managed objects cross the boundary as GC handles. Incoming handles are resolved with
 * GCHANDLE.Object or GetSavedObject, and results go back out through GCHANDLE.Create. The emitting
 * calls work on builders saved behind handles: NewNamespace looks up a WorkspaceBuilder, the Emit,
 * Update and FinalizeNamespace calls look up a NamespaceBuilder, and FinalizeWorkspace hands back
 * the workspace's assembly builder.
 */
using System;
using System.Runtime.Loader;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Collections;
using System.Reflection;
using System.Linq;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

using Telsalin.CoreBridge.Exceptions;
using Telsalin.CoreBridge.Export;
using Telsalin.CoreBridge.MethodStructs;

namespace Telsalin.CoreBridge
{
  static partial class Delegates
  {
    /// <summary>
    /// The names arrive as one string converted by the wchar_t custom marshaler. They are passed on
    /// unchanged, together with domain and ac.
    /// </summary>
    public static nint LoadAssemblies(nint pThis, nint sdyalog, IntPtr domain, IntPtr ac, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))] string all_names)
      => Assemblies.LoadAssemblies(new Workspace(sdyalog), domain, ac, all_names);

    /// <summary>
    /// The raw um_args pointer is wrapped in ExecuteMethodArgs, the same argument view
    /// ExecuteMethod uses, and the status is cast to int for the native caller.
    /// </summary>
    internal static int CallBaseConstructor(nint pThis, nint sdyalog, nint um_args)
      => (int)Base.CallBaseConstructor(new Workspace(sdyalog), new ExecuteMethodArgs(um_args));

    /// <summary>
    /// Unlike CallBaseConstructor, this reads its arguments through NET_FROM_APL, the view
    /// FindPropMatch also uses.
    /// </summary>
    internal static int FindBaseConstructorMatch(nint pThis, nint sdyalog, nint um_args)
      => (int)Base.FindBaseConstructorMatch(new Workspace(sdyalog), new NET_FROM_APL(um_args));

    internal static nint doCast(nint pThis, nint sdyalog, int code, nint type, nint handle, nint args)
      => Cast.doCast(new Workspace(sdyalog), code, type, handle, args);

    /// <summary>
    /// Converts the interpreter value at lp to the Type held by the trslt handle and returns a new
    /// handle to the result, passing an empty int array as the second argument of ConvertToType.
    /// Any exception leaves h_rslt at IntPtr.Zero, whether it comes from resolving the handle, the
    /// cast to Type or the conversion itself; with raise set, the exception is also saved in the
    /// workspace.
    /// </summary>
    public static nint delPockToType(nint pThis, nint sdyalog, nint lp, nint trslt, int raise)
    {
      var h_rslt = IntPtr.Zero;
      try
      {
        var type = (Type)GCHANDLE.Object(trslt);
        var pock = new LOCALP(new Workspace(sdyalog), lp);
        var rslt = Converters.ConvertToType(pock, new int[] { }, type);
        h_rslt = GCHANDLE.Create(rslt);
      }
      catch (Exception e) { if (raise != 0) Telsalin.CoreBridge.Exceptions.Utils.SetException(new Workspace(sdyalog), e); };
      return h_rslt;
    }

    public static int doToString(nint pThis, nint sdyalog, nint handle, nint type, nint plp)
      => (int)CoreBridge.doToString(new Workspace(sdyalog), handle, type, plp);

    public static void doGetVersion(nint pThis, nint sdyalog, nint plp)
      => CoreBridge.doGetVersion(new Workspace(sdyalog), plp);

    [ExcludeFromCodeCoverage]
    public static int OutputDebugText(string text, bool newline)
    {
      // Returns 1 when a debugger is attached and 0 otherwise. The other two overloads differ only
      // in the newline flag they pass.
      return Debugger.IsAttached ? 1 : 0;
    }

    [ExcludeFromCodeCoverage]
    public static int OutputDebugText(IntPtr pThis, IntPtr sdyalog, string text)
      => Delegates.OutputDebugText(text,false);

    [ExcludeFromCodeCoverage]
    public static int OutputDebugText(string text)
      => Delegates.OutputDebugText(text,true);

    [ExcludeFromCodeCoverage]
    public static nint LoadCoreBridge(string domain_name)
      => CoreBridge.LoadInDefaultContext();

    public delegate void BinAppDomain_delegate();

    [ExcludeFromCodeCoverage]
    public static void BinAppDomain() {}

    /// <summary>
    /// Returns 1 when DynamicDelegates.CreateTypedDelegate produces a delegate for the type and 0
    /// when it returns null. The delegate itself is not handed back, and the raw sdyalog is passed
    /// rather than a Workspace.
    /// </summary>
    public static int CreateTypedDelegate(nint pThis, nint sdyalog, nint type, nint lp, int idx)
    {
      var obj = (Type)GCHANDLE.Object(type);
      return DynamicDelegates.CreateTypedDelegate(sdyalog, obj, lp) != null ? 1 : 0;
    }

    /// <summary>
    /// Builds an enumerator over the object behind handle and returns it as a new GC handle.
    /// EnumeratorGetNext passes its handle on unresolved and leaves that work to
    /// Enumerators.GetNext.
    /// </summary>
    public static IntPtr EnumeratorCreate(nint pThis, nint sdyalog, nint handle)
    {
      var enumerator = Enumerators.Create(new Workspace(sdyalog), handle);
      return GCHANDLE.Create(enumerator);
    }

    public static int EnumeratorGetNext(nint pThis, nint sdyalog, nint handle, IntPtr lp)
      => Enumerators.GetNext(new Workspace(sdyalog), handle, lp);

    public static int EnumeratorGetAll(nint pThis, nint sdyalog, nint handle, IntPtr lp)
    {
      // The handle is resolved straight to an IEnumerator, so it must be an enumerator handle such
      // as the one EnumeratorCreate returns, not the collection itself.
      var enumerator = GCHANDLE.Object<IEnumerator>(handle);
      return Enumerators.GetAll(new Workspace(sdyalog), enumerator, lp);
    }
    
    /// <summary>
    /// The event name and the function arrive as raw pointers to UTF-8 text and are forwarded
    /// without decoding.
    /// </summary>
    internal static int SetEventHandlerWeak(nint pThis, nint sdyalog, nint handle, int idx, nint events, nint space, nint classdef, nint utf8_event_name, nint utf8_fn)
      => Events.SetEventHandlerWeak(new Workspace(sdyalog), handle, idx, events, space, classdef, utf8_event_name, utf8_fn);

    internal static nint CreateException(nint pThis, nint sdyalog, IntPtr lp)
    {
      var ws = new Workspace(sdyalog);
      // Builds an exception object from the interpreter value at lp. The result is returned as a
      // new handle.
      var inner = Telsalin.CoreBridge.Exceptions.Utils.CreateException(ws , new LOCALP(ws,lp));
      return GCHANDLE.Create(inner);
    }

    internal static int GetExceptionMessage(nint pThis, nint sdyalog, IntPtr handle, nint cp, int elsize, int mlen)
      => Telsalin.CoreBridge.Exceptions.Utils.GetExceptionMessage(new Workspace(sdyalog), handle, cp, elsize, mlen);

    [ExcludeFromCodeCoverage]
    internal static nint CreateTelsalinException(nint pThis, nint sdyalog, int en, 
        [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))] string msg , 
        [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))] string stack , 
        [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))] string source, IntPtr inner)
    {
      // inner is resolved before the switch, so the lookup happens even for the codes that then
      // drop it.
      var innerException = (Exception)GCHANDLE.Object(inner);
      Exception exception;
      // The not-implemented and not-supported codes become a TelsalinErrorException that carries
      // only the code, discarding msg, stack, source and inner. Every other code keeps all five in
      // a TelsalinException.
      switch ((Error)en)
      {
        case Error.NET_NOT_IMPLEMENTED_EXCEPTION:
        case Error.NET_NOT_SUPPORTED_EXCEPTION:
          exception = new TelsalinErrorException((Error)en);
          break;
        default:
          exception = new TelsalinException(en, msg, stack, source, innerException);
          break;
      }
      return GCHANDLE.Create(exception);
    } 

    public static int EmitFunction(nint pThis, nint sdyalog, nint ws, nint ns, string name, nint info)
    {
      // The NamespaceBuilder is found through ns alone; ws is not consulted. The builder's own
      // status is returned as is.
      var builder = (NamespaceBuilder)GCHANDLE.GetSavedObject(ns);
      return builder.EmitFunction(name, info);
    }

    public static int EmitField(nint pThis, nint sdyalog, nint ws, nint ns, nint um_args)
    {
      var builder = (NamespaceBuilder)GCHANDLE.GetSavedObject(ns);
      // The builder's Error is reduced to a flag: 1 for ENONE, 0 for any other value.
      return builder.EmitField(um_args) == Error.ENONE ? 1 : 0;
    }

    public static nint NewNamespace(nint pThis, nint sdyalog, nint ws, nint um_args)
    {
      // Adds a namespace to the WorkspaceBuilder saved behind ws and returns the value that
      // builder produces.
      var builder = (WorkspaceBuilder)GCHANDLE.GetSavedObject(ws);
      return builder.NewNamespace(um_args);
    }

    public static nint NewWorkspace(nint pThis, nint sdyalog, nint um_args, nint ptrs)
      => WorkspaceBuilder.NewWorkspace(new Workspace(sdyalog), um_args, ptrs);

    public static int NewCoreExe(nint pThis, nint sdyalog, nint um_args, nint ptrs)
      => WorkspaceBuilder.NewCoreExe(new Workspace(sdyalog), um_args, ptrs);

    public static int FinalizeNamespace(nint pThis, nint sdyalog, nint obj, nint um_args)
    {
      var builder = (NamespaceBuilder)GCHANDLE.GetSavedObject(obj);
      return (int)builder.FinalizeNamespace();
    }

    public static nint FinalizeWorkspace(nint pThis, nint sdyalog, nint obj, nint um_args)
    {
      var builder = (WorkspaceBuilder)GCHANDLE.GetSavedObject(obj);
      // The builder is finalized before assemblyBuilder_ is wrapped, so the returned handle refers
      // to the assembly only after its emission is complete.
      builder.FinalizeWorkspace();
      return GCHANDLE.Create(builder.assemblyBuilder_);
    }

    public static nint GetGenericParameter(nint pThis, nint sdyalog, nint obj, string name)
    {
      var builder = (NamespaceBuilder)GCHANDLE.GetSavedObject(obj);
      // Returns a new handle to the named generic parameter taken from the saved NamespaceBuilder.
      return GCHANDLE.Create(builder.GetGenericParameter(name));
    }

    public static int UpdateBaseType(nint pThis, nint sdyalog, nint obj, nint basetype)
    {
      var builder = (NamespaceBuilder)GCHANDLE.GetSavedObject(obj);
      var baseType = (Type)GCHANDLE.Object(basetype);
      // The base type goes through Types.CreateIfGeneric before it reaches the builder, and
      // UpdateInterfaces does the same for interfaces. Both always return 0, so their failures
      // surface only as exceptions.
      baseType = Types.CreateIfGeneric(baseType);
      builder.UpdateBaseType(baseType);
      return 0;
    }

    public static int UpdateInterfaces(nint pThis, nint sdyalog, nint obj, nint iface)
    {
      var builder = (NamespaceBuilder)GCHANDLE.GetSavedObject(obj);
      var ifaceType = (Type)GCHANDLE.Object(iface);
      ifaceType = Types.CreateIfGeneric(ifaceType);
      builder.UpdateInterface(ifaceType);
      return 0;
    }

    public static int CallDispose(nint pThis, nint sdyalog, nint handles, int n)
      => GCHandles.CallDispose(new Workspace(sdyalog), handles, n);

    public static int Destroy(nint pThis, nint sdyalog, nint handle, int dispose)
    {
      // When requested, disposal runs before the handle is destroyed, because the object is
      // reached through that handle. The result is always 1.
      if (dispose != 0)
        GCHANDLE.DisposeHandle(handle);
      GCHANDLE.Destroy(handle);
      return 1;
    }

    public static nint DupHandle(nint pThis, nint sdyalog, nint handle)
      => GCHANDLE.Dup(handle);

    public static int DumpHandlesToPocket(nint pThis, nint sdyalog, nint lp)
      => 16;

    internal static int ExecuteMethod(nint pThis, nint sdyalog, nint um_args)
      => (int)Methods.ExecuteMethod(new Workspace(sdyalog), new ExecuteMethodArgs(um_args));

    public static int GetMethodDisplayForm(nint pThis, nint sdyalog, nint um_args)
      => Methods.GetMethodDisplayForm(new Workspace(sdyalog), new GetMethodDisplayFormArgs(um_args));

    public static int MakeGenericFunction(nint pThis, nint sdyalog, nint fn, nint types, nint rslt)
    {
      // The handle for generic is written into rslt whatever error MakeGenericFunction reports,
      // and that error is returned cast to int.
      var err = Methods.MakeGenericFunction(sdyalog, (MemberCache)GCHANDLE.Object(fn), Methods.GetTypeArray(types), out MemberCache generic);
      GCHANDLE.CreateIn(generic, rslt);
      return (int)err;
    }

    internal static int RunOperator(nint pThis, nint sdyalog, nint args, nint hl, nint hr, nint rslt, int fn)
      => Operators.RunOperator(new Workspace(sdyalog), args, hl, hr, rslt, (Operators.Token)fn);

    internal static int GetProperty(nint pThis, nint sdyalog, nint um_args)
      => Properties.GetProperty(new Workspace(sdyalog), new AccessPropertyArgs(um_args));

    internal static int SetProperty(nint pThis, nint sdyalog, nint um_args)
      => Properties.SetProperty(new Workspace(sdyalog), new AccessPropertyArgs(um_args));

    internal static int FindPropMatch(nint pThis, nint sdyalog, nint um_args)
      => (int)Properties.FindPropMatch(new Workspace(sdyalog), new NET_FROM_APL(um_args));

    internal static int GetField(nint pThis, nint sdyalog, nint handle, nint method, nint p_args)
      => (int)Fields.GetField(new Workspace(sdyalog), handle, method, p_args);

    internal static int SetField(nint pThis, nint sdyalog, nint handle, nint method, nint p_args)
      => (int)Fields.SetField(new Workspace(sdyalog), handle, method, p_args);

    internal static nint FindNetDefaultProp(nint pThis, nint sdyalog, nint obj_and_indexer, nint type, nint fnsyn)
    {
      // obj_and_indexer is used twice. GetFrom pulls the target object out of it, and
      // GCHANDLE.Type derives the object's type from that object and the type handle. The original
      // pointer is then passed on to FindNetDefaultProp as well.
      var obj = GCHANDLE.GetFrom(obj_and_indexer);
      var objType = GCHANDLE.Type(obj, type);
      return Properties.FindNetDefaultProp(new Workspace(sdyalog), obj, objType, obj_and_indexer, fnsyn);
    }

    public static int ReleaseSemaphore(nint pThis, nint sdyalog, nint handle)
      => Semaphores.ReleaseSemaphore(new Workspace(sdyalog), handle);

    public static int GetNthStackSection(nint pThis, nint sdyalog, nint lp, int n)
    {
      var ws = new Workspace(sdyalog);
      return Stack.GetNthStackSection(ws, new LOCALP(ws, lp), n);
    }

    public static int CreateNetThread(nint pThis, nint sdyalog, nint vp)
      => (int)ThreadSync.CreateNetThread(new Workspace(sdyalog), vp);

    public static int SenseSearch(nint pThis, nint sdyalog, nint ac, nint lp, 
        [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))] string quns, 
        [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))] string sp)
      => Types.SenseSearch(new Workspace(sdyalog), ac, lp, quns, sp);

    public static int GetTypeFlags(nint pThis, nint sdyalog, nint type)
      => (int)Types.GetTypeFlags((Type)GCHANDLE.Object(type));

    public static int FindOverrideTargets(nint pThis, nint sdyalog, nint type, nint asms, nint fn)
      => Types.FindOverrideTargets(null, null, null);

    public static int IsInterfaceMethod(nint pThis, nint sdyalog, nint type, 
        [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))] string name)
      => Types.IsInterfaceMethod((Type)GCHANDLE.Object(type), name) ? 1 : 0;

    public static int GetMembers(nint pThis, nint sdyalog, nint handle, nint type, nint lp, int classes, int NonPublic, 
        [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))] string cp)
      => Types.GetMembers(new Workspace(sdyalog), handle, type, lp, classes, NonPublic, cp);

    public static int NameIsEvent(nint pThis, nint sdyalog, nint handle, nint type, 
        [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))] string event_name)
      => Types.NameIsEvent(new Workspace(sdyalog), handle, type, event_name);

    public static int IsMember(nint pThis, nint sdyalog, nint handle, nint type, 
        [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))] string name, nint p_fsyn, nint p_list, int iflags)
      => Types.IsMember(new Workspace(sdyalog), handle, type, name, p_fsyn, p_list, iflags);

    /// <summary>
    /// ass must be a handle to a List&lt;Assembly&gt;. Otherwise the cast throws
    /// InvalidCastException, and nothing here catches it.
    /// </summary>
    public static nint GetMyType(nint pThis, nint sdyalog, nint type, nint ass, string name)
      => GCHANDLE.Create(Types.GetMyType(new Workspace(sdyalog), (Type)GCHANDLE.Object(type), (List<Assembly>)GCHANDLE.Object(ass), name));

    public static nint GetConstructors(nint pThis, nint sdyalog, nint type, nint flags)
      => Types.GetConstructors(new Workspace(sdyalog), type, flags);

    public static bool IsNamespace(nint pThis, nint sdyalog, nint ac, 
        [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))] string name)
      => Types.IsNamespace(new Workspace(sdyalog), ac, name);

    public static int IsType(nint pThis, nint sdyalog, nint ac, 
        [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))] string name, nint handle)
      => Types.IsType(new Workspace(sdyalog), ac, name, handle);

    public static nint GetTypeOf(nint pThis, nint sdyalog, nint ac, 
        [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))] string name)
    {
      // The assemblies in ac are searched first. Type.GetType(string) returns null rather than
      // throwing for a name it cannot resolve. Without an assembly-qualified name, it searches
      // only the calling assembly and the core library.
      var type = Types.GetTypeOf(ac, name) ?? Type.GetType(name);
      return GCHANDLE.Create(type);
    }

    public static int GetClassTree(nint pThis, nint sdyalog, nint obj, nint type, nint plp)
      => Types.GetClassTree(new Workspace(sdyalog), obj, type, plp);

    public static int GetGenericParameters(nint pThis, nint sdyalog, nint type, nint lp)
      => (int)Types.GetGenericParameters(new Workspace(sdyalog), type, lp);

    public static nint GetGenericArgument(nint pThis, nint sdyalog, nint type, int index)
    {
      var classType = (Type)GCHANDLE.Object(type);
      // index is not checked here. An index past the type's generic arguments, or any index on a
      // non-generic type, throws IndexOutOfRangeException to the caller.
      var argument = classType.GetGenericArguments()[index];
      return GCHANDLE.Create(argument);
    }

    public static nint ConstructType(nint pThis, nint sdyalog, nint classtype, nint argtypes)
    {
      var classType = (Type)GCHANDLE.Object(classtype);
      // GetTypeArray runs outside the try. Only MakeGenericType failures, such as a wrong argument
      // count or a violated constraint, are recorded with SetException and turned into a zero
      // handle.
      var argTypes = Methods.GetTypeArray(argtypes);
      try
      {
        var constructed = classType.MakeGenericType(argTypes);
        return GCHANDLE.Create(constructed);
      }
      catch (Exception ex)
      {
        Telsalin.CoreBridge.Exceptions.Utils.SetException(new Workspace(sdyalog), ex);
        return IntPtr.Zero;
      }
    }

    public static int GetOverloadTypes(nint pThis, nint sdyalog, nint type, nint overload_types, int max_overloads)
    {
      var classType = (Type)GCHANDLE.Object(type);
      try
      {
        // Takes the name without its generic arity: for Ns.Pair`2 it becomes Ns.Pair, and a
        // non-generic name is kept whole. Another type in the same assembly qualifies when its
        // FullName equals Ns.Pair or Types.HasGenericName matches it against Ns.Pair`; the type
        // itself is excluded. At most max_overloads are taken.
        var name = classType.FullName.Split('`').First();
        var overloads = classType.Assembly.GetTypes()
          .Where(t => t != classType && (t.FullName == name || Types.HasGenericName(t, name + "`")))
          .Take(max_overloads)
          .ToArray();
        for (int i = 0; i < overloads.Length; i++)
        {
          var h = GCHANDLE.Create(overloads[i]);
          // Each new handle is written i * IntPtr.Size bytes into the caller's buffer, so in a
          // 64-bit process the third one lands at offset 16.
          Marshal.WriteIntPtr(overload_types, i * IntPtr.Size, h);
        }
        return overloads.Length;
      }
      catch
      {
        // Any exception, such as a null FullName on a generic parameter type, reports 0 overloads.
        return 0;
      }
    }

    public static int delObjectToPock(nint pThis, nint sdyalog, nint vlp, nint handle, int destroy)
    {
      var pock = new LOCALP(new Workspace(sdyalog), vlp);
      // The object is copied into the value at vlp before the handle is optionally destroyed. The
      // result is always 0.
      pock.objtopock(GCHANDLE.Object(handle));
      if (destroy != 0)
        GCHANDLE.Destroy(handle);
      return 0;
    }
  }
}
