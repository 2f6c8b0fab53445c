/*
 * Exposes the bridge's entry points as static methods, each with a delegate type of matching shape
 * so that it can be bound for a native caller. Most methods wrap sdyalog in a new Workspace on
 * every call. They turn handle arguments into managed objects through GCHANDLE and forward to a
 * worker class such as Types, Methods, Properties or the Export builders. Managed results go back
 * as new GCHANDLE handles or as int status codes. String parameters are marshaled with the wchar_t
 * custom marshaler. pThis is never read in this class.
 */
using System;
using System.Runtime.InteropServices;

namespace Telsalin.CoreBridge;

internal static class Delegates
{
  /// <summary>
  /// Passes the domain and ac pointers, plus the name list marshaled from a wide-character string,
  /// to Assemblies.LoadAssemblies and returns its pointer unchanged.
  /// </summary>
  public static IntPtr LoadAssemblies(
    IntPtr pThis,
    IntPtr sdyalog,
    IntPtr domain,
    IntPtr ac,
    [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))]
    string all_names) =>

    Assemblies.LoadAssemblies(new Workspace(sdyalog), domain, ac, all_names);

  /// <summary>
  /// Casts the Error from Base.CallBaseConstructor to int. An exception inside that call has
  /// already been turned into an Error there, so ENONE or an error code reaches the caller.
  /// </summary>
  internal static int CallBaseConstructor(
    nint pThis,
    nint sdyalog,
    nint um_args) =>

    (int)Base.CallBaseConstructor(new Workspace(sdyalog),
      new MethodStructs.ExecuteMethodArgs(um_args));

  /// <summary>
  /// The block at um_args is read as NET_FROM_APL, and its param_ptr leads to the argument block.
  /// The matched constructor and the converted arguments are stored in that block rather than
  /// invoked.
  /// </summary>
  internal static int FindBaseConstructorMatch(
    nint pThis,
    nint sdyalog,
    nint um_args) =>

    (int)Base.FindBaseConstructorMatch(new Workspace(sdyalog),
      new MethodStructs.NET_FROM_APL(um_args));

  /// <summary>
  /// Returns a handle to the target type only when the object is already an instance of it. On
  /// every other path, including a successful operator conversion or the enum-to-int case, zero
  /// comes back and the result travels only in the args pocket.
  /// </summary>
  internal static nint doCast(
    nint pThis,
    nint sdyalog,
    int code,
    nint type,
    nint handle, // Telsalin's version of a handle
    nint args) =>

    Cast.doCast(new Workspace(sdyalog), code, type, handle, args);

  /// <summary>
  /// Converts the pocket at lp to the Type held by trslt through Converters.ConvertToType, with an
  /// empty index array, and returns a new handle to the converted object.
  /// </summary>
  public static IntPtr delPockToType(
    IntPtr pThis,
    IntPtr sdyalog,
    IntPtr lp,
    IntPtr trslt,
    int raise)
  {
    // A failing conversion escapes as an exception instead of returning zero.
    var ty = (Type)GCHANDLE.Object(trslt);
    var pkt = new LOCALP(new Workspace(sdyalog), lp);
    var obj = Converters.ConvertToType(pkt, Array.Empty<int>(), ty);
    return GCHANDLE.Create(obj);
  }

  /// <summary>
  /// Forwards to CoreBridge.doToString and casts its result to int.
  /// </summary>
  public static int doToString(IntPtr pThis, IntPtr sdyalog, IntPtr handle, IntPtr type, IntPtr plp) =>
    (int)CoreBridge.doToString(new Workspace(sdyalog), handle, type, plp);

  [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
  public static int OutputDebugText(string text, bool newline)
  {
    return System.Diagnostics.Debugger.IsAttached ? 1 : 0;
  }

  [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
  public static int OutputDebugText(IntPtr pThis, IntPtr sdyalog, string text) =>
    OutputDebugText(text, false);

  [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
  public static int OutputDebugText(string text) =>
    OutputDebugText(text, true);

  /// <summary>
  /// Returns the pointer from CoreBridge.LoadInDefaultContext. The matching delegate takes only the
  /// domain name as a wide string.
  /// </summary>
  [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
  public static IntPtr LoadCoreBridge(string domain_name) =>
    CoreBridge.LoadInDefaultContext();


  [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
  public static void BinAppDomain()
  {
  }

  /// <summary>
  /// Returns 1 when DynamicDelegates.CreateTypedDelegate yields a delegate and 0 when it yields
  /// null, so the delegate itself is not handed back. sdyalog is passed raw here rather than
  /// wrapped in a Workspace.
  /// </summary>
  public static int CreateTypedDelegate(IntPtr pThis, IntPtr sdyalog, IntPtr type, IntPtr lp, int idx) =>
    DynamicDelegates.CreateTypedDelegate(sdyalog, (Type)GCHANDLE.Object(type), lp) != null ? 1 : 0;

  public static IntPtr EnumeratorCreate(
    IntPtr pThis,
    IntPtr sdyalog,
    IntPtr handle)
  {
    // Builds an enumerator from the object behind handle through Enumerators.Create and wraps it
    // in a new handle.
    var e = Enumerators.Create(new(sdyalog), handle);
    return GCHANDLE.Create(e);
  }

  public static int EnumeratorGetNext(
    IntPtr pThis,
    IntPtr sdyalog,
    IntPtr handle,
    IntPtr lp) =>
    Enumerators.GetNext(new Workspace(sdyalog), handle, lp);

  public static int EnumeratorGetAll(
    IntPtr pThis,
    IntPtr sdyalog,
    IntPtr handle,
    IntPtr lp)
  {
    // Unlike EnumeratorGetNext, this method resolves the handle itself and casts it to
    // IEnumerator. The handle must therefore refer to an enumerator rather than to a collection,
    // or the cast throws.
    var e = GCHANDLE.Object<System.Collections.IEnumerator>(handle);
    return Enumerators.GetAll(new(sdyalog), e, lp);
  }

  /// <summary>
  /// Forwards all event-binding arguments unchanged. The event name and the function arrive as raw
  /// pointers, not as marshaled strings.
  /// </summary>
  static internal int SetEventHandlerWeak(
    nint pThis,
    nint sdyalog,
    nint handle,
    int idx,
    nint events,
    nint space,
    nint classdef,
    nint utf8_event_name,
    nint utf8_fn) =>
    Events.SetEventHandlerWeak(new Workspace(sdyalog), handle, idx,
      events, space, classdef, utf8_event_name, utf8_fn);

  static internal IntPtr CreateException(IntPtr pThis, IntPtr sdyalog, IntPtr lp)
  {
    // One Workspace instance backs both the LOCALP over lp and the CreateException call, and the
    // new exception is returned as a fresh handle.
    var workspace = new Workspace(sdyalog);
    var lp1 = new LOCALP(workspace, lp);
    var ex = Exceptions.Utils.CreateException(workspace, lp1);
    return GCHANDLE.Create(ex);
  }

  /// <summary>
  /// Passes the exception handle and the cp pointer, with elsize and mlen, to
  /// Exceptions.Utils.GetExceptionMessage and returns its int.
  /// </summary>
  static internal int GetExceptionMessage(
    nint pThis,
    nint sdyalog,
    nint handle,
    nint cp,
    int elsize,
    int mlen)
    =>
    Exceptions.Utils.GetExceptionMessage(
      new Workspace(sdyalog),
      handle,
      cp,
      elsize,
      mlen);

  [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
  static internal IntPtr CreateTelsalinException(
    nint pThis,
    nint sdyalog,
    int en,
    [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))]
    string msg,
    [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))]
    string stack,
    [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))]
    string source,
    IntPtr inner)
  {
    // The object behind inner must be an Exception, or this cast throws before any exception is
    // built.
    var exInner = (Exception)GCHANDLE.Object(inner);
    Exception ex;
    // REFERENCE_ERROR and TIMEOUT produce an exception that keeps only the error code, so msg,
    // stack, source and inner are dropped. Any other number, known or not, gets the full exception
    // carrying all five values.
    switch (en)
    {
    case (int)Error.REFERENCE_ERROR:
    case (int)Error.TIMEOUT:
      ex = new Exceptions.TelsalinErrorException((Error)en);
      break;
    default:
      ex = new Exceptions.TelsalinException(en, msg, stack, source, exInner);
      break;
    };

    return GCHANDLE.Create(ex);
  }

  public static int EmitFunction(IntPtr pThis,
    IntPtr sdyalog, IntPtr ws, IntPtr ns,
    string name,
    IntPtr info)
  {
    // ns must resolve through GCHANDLE.GetSavedObject to an Export.NamespaceBuilder, or the cast
    // throws.
    var builder = (Export.NamespaceBuilder)(GCHANDLE.GetSavedObject(ns));
    return builder.EmitFunction(name, info);
  }

  public static int EmitField(IntPtr pThis, IntPtr sdyalog, IntPtr ws, IntPtr ns, IntPtr um_args)
  {
    var builder = (Export.NamespaceBuilder)(GCHANDLE.GetSavedObject(ns));
    // The builder's Error is reduced to 1 for ENONE and 0 for every other code, so the caller
    // cannot tell which error occurred.
    return (builder.EmitField(um_args) == Error.ENONE) ? 1 : 0;
  }

  public static IntPtr NewNamespace(IntPtr pThis, IntPtr sdyalog, IntPtr ws, IntPtr um_args)
  {
    // Resolves the saved WorkspaceBuilder behind ws and returns whatever pointer its NewNamespace
    // gives for the argument block.
    var builder = (Export.WorkspaceBuilder)(GCHANDLE.GetSavedObject(ws));
    return builder.NewNamespace(um_args);
  }

  public static IntPtr NewWorkspace(IntPtr pThis, IntPtr sdyalog, IntPtr um_args, IntPtr ptrs)
  {
    // A static factory call: no builder handle exists yet, so only the Workspace, the argument
    // block and ptrs are passed.
    return Export.WorkspaceBuilder.NewWorkspace(
      new Workspace(sdyalog), um_args, ptrs);
  }

  public static int NewCoreExe(IntPtr pThis, IntPtr sdyalog, IntPtr um_args, IntPtr ptrs)
  {
    // Takes the same inputs as NewWorkspace but returns the int from WorkspaceBuilder.NewCoreExe
    // instead of a pointer.
    return Export.WorkspaceBuilder.NewCoreExe(
      new Workspace(sdyalog), um_args, ptrs);
  }

  public static int FinalizeNamespace(IntPtr pThis, IntPtr sdyalog, IntPtr obj, IntPtr um_args)
  {
    // Finishes the saved NamespaceBuilder behind obj and casts its result to int.
    var builder = (Export.NamespaceBuilder)(GCHANDLE.GetSavedObject(obj));
    return (int)builder.FinalizeNamespace();
  }

  public static IntPtr FinalizeWorkspace(IntPtr pThis, IntPtr sdyalog, IntPtr obj, IntPtr um_args)
  {
    var builder = (Export.WorkspaceBuilder)(GCHANDLE.GetSavedObject(obj));
    // FinalizeWorkspace runs first. The returned handle is then created for the builder's
    // assemblyBuilder_ field, so the caller receives the assembly builder, not the workspace
    // builder.
    builder.FinalizeWorkspace();
    return GCHANDLE.Create(builder.assemblyBuilder_);
  }

  public static int CallDispose(
    IntPtr pThis,
    IntPtr sdyalog,
    IntPtr handles,
    int n) =>
    GCHandles.CallDispose(new Workspace(sdyalog),
      handles, n);

  public static int Destroy(IntPtr pThis, IntPtr sdyalog, IntPtr handle, int dispose)
  {
    // With dispose nonzero, DisposeHandle runs on the handle while it is still live, before
    // Destroy frees it. The method returns 1 in both cases.
    if (dispose != 0)
      GCHANDLE.DisposeHandle(handle);
    GCHANDLE.Destroy(handle);
    return 1;
  }

  public static IntPtr DupHandle(
    IntPtr pThis,
    IntPtr sdyalog,
    IntPtr handle) =>
    GCHANDLE.Dup(handle);

  public static int DumpHandlesToPocket(
    nint pThis,
    nint sdyalog,
    nint lp) =>
    16;

  internal static int ExecuteMethod(nint pThis, nint sdyalog,
    nint um_args) =>
    (int)Methods.ExecuteMethod(
      new Workspace(sdyalog),
      new MethodStructs.ExecuteMethodArgs(um_args));

  public static int GetMethodDisplayForm(
    nint pThis,
    nint sdyalog,
    nint um_args) =>
    Methods.GetMethodDisplayForm(
      new Workspace(sdyalog),
      new MethodStructs.GetMethodDisplayFormArgs(um_args));

  internal static int RunOperator(
    nint pThis,
    nint sdyalog,
    nint args,
    nint hl,
    nint hr,
    nint rslt,
    int fn) =>
    Operators.RunOperator(
      new Workspace(sdyalog),
      args,
      hl,
      hr,
      rslt,
      (Operators.Token)fn);

  /// <summary>
  /// GetProperty and SetProperty share one argument layout, AccessPropertyArgs over um_args. Only
  /// the Properties method called decides whether the property is read or written.
  /// </summary>
  internal static int GetProperty(
    nint pThis,
    nint sdyalog,
    nint um_args) =>
    Properties.GetProperty(
      new Workspace(sdyalog),
      new MethodStructs.AccessPropertyArgs(um_args));

  internal static int SetProperty(
    nint pThis,
    nint sdyalog,
    nint um_args) =>
    Properties.SetProperty(
      new Workspace(sdyalog),
      new MethodStructs.AccessPropertyArgs(um_args));

  /// <summary>
  /// Like FindBaseConstructorMatch, this reads um_args as NET_FROM_APL, and it casts the result of
  /// Properties.FindPropMatch to int.
  /// </summary>
  internal static int FindPropMatch(
    nint pThis,
    nint sdyalog,
    nint um_args) =>
    (int)Properties.FindPropMatch(
      new Workspace(sdyalog),
      new MethodStructs.NET_FROM_APL(um_args));

  /// <summary>
  /// Field access takes the object handle, a method pointer and an argument pointer directly
  /// instead of a marshaled struct. SetField below has the same shape.
  /// </summary>
  internal static int GetField(
    nint pThis,
    nint sdyalog,
    nint handle,
    nint method,
    nint p_args) =>
    (int)Fields.GetField(new Workspace(sdyalog), handle, method, p_args);

  internal static int SetField(
    nint pThis,
    nint sdyalog,
    nint handle,
    nint method,
    nint p_args) =>
    (int)Fields.SetField(new Workspace(sdyalog), handle, method, p_args);

  internal static nint FindNetDefaultProp(
    nint pThis,
    nint sdyalog,
    nint obj_and_indexer,
    nint type,
    nint fnsyn)
  {
    // obj_and_indexer is used twice: GCHANDLE.GetFrom extracts the object from it, and it is
    // passed again in full to Properties.FindNetDefaultProp.
    var o = GCHANDLE.GetFrom(obj_and_indexer);
    // The type used for the lookup is chosen by GCHANDLE.Type from the extracted object and the
    // type handle.
    var ty = GCHANDLE.Type(o, type);
    return Properties.FindNetDefaultProp(new Workspace(sdyalog), o, ty, obj_and_indexer, fnsyn);
  }

  public static int ReleaseSemaphore(
    nint pThis,
    nint sdyalog,
    nint handle) =>
    Semaphores.ReleaseSemaphore(new Workspace(sdyalog), handle);

  public static int GetNthStackSection(
    nint pThis,
    nint sdyalog,
    nint lp,
    int n)
  {
    // A single Workspace is shared by the LOCALP over lp and the stack call, and n selects which
    // section is returned.
    var workspace = new Workspace(sdyalog);
    return Stack.GetNthStackSection(workspace,
      new LOCALP(workspace, lp), n);
  }

  public static int CreateNetThread(
     nint pThis,
     nint sdyalog,
     nint vp) =>
    (int)ThreadSync.CreateNetThread(
      new Workspace(sdyalog), vp);

  /// <summary>
  /// quns and sp arrive as wide strings and go to Types.SenseSearch together with the ac and lp
  /// pointers.
  /// </summary>
  public static int SenseSearch(
    nint pThis,
    nint sdyalog,
    nint ac,
    nint lp,
    [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))]
    string quns,
    [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))]
    string sp) =>
    Types.SenseSearch(new(sdyalog), ac, lp, quns, sp);


  public static int GetTypeFlags(
    IntPtr pThis,
    IntPtr sdyalog,
    IntPtr type) =>
    (int)Types.GetTypeFlags((Type)GCHANDLE.Object(type));

  public static int FindOverrideTargets(
    nint pThis,
    nint sdyalog,
    nint type,
    nint asms,
    nint fn) => Types.FindOverrideTargets(null, null, null);

  public static int IsInterfaceMethod(
    nint pThis,
    nint sdyalog,
    nint type,
    [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))]
    string name) =>
    Types.IsInterfaceMethod((Type)GCHANDLE.Object(type), name) ? 1 : 0;

  /// <summary>
  /// classes and NonPublic are int flags passed straight through, and cp arrives as a wide string.
  /// </summary>
  public static int GetMembers(
    nint pThis,
    nint sdyalog,
    nint handle,
    nint type,
    nint lp,
    int classes,
    int NonPublic,
    [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))]
    string cp) =>
    Types.GetMembers(new(sdyalog), handle, type, lp, classes, NonPublic, cp);

  public static int NameIsEvent(
    nint pThis,
    nint sdyalog,
    nint handle,
    nint type,
    [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))]
    string event_name) =>
    Types.NameIsEvent(new Workspace(sdyalog), handle, type, event_name);

  public static int IsMember(
    nint pThis,
    nint sdyalog,
    nint handle,
    nint type,
    [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))]
    string name,
    nint p_fsyn,
    nint p_list,
    int iflags) =>
    Types.IsMember(new Workspace(sdyalog), handle, type, name,
      p_fsyn, p_list, iflags);

  public static IntPtr GetMyType(
    IntPtr pThis,
    IntPtr sdyalog,
    IntPtr type,
    IntPtr ass,
    string name) =>
    GCHANDLE.Create(Types.GetMyType(new(sdyalog), (Type)GCHANDLE.Object(type),
      (System.Collections.Generic.List<System.Reflection.Assembly>)GCHANDLE.Object(ass), name));


  /// <summary>
  /// Passes the raw type handle and the flags pointer, and resolving them is left to
  /// Types.GetConstructors.
  /// </summary>
  public static nint GetConstructors(
    nint pThis,
    nint sdyalog,
    nint type,
    nint flags) =>
    Types.GetConstructors(new(sdyalog), type, flags);


  /// <summary>
  /// Returns bool rather than int, as its delegate does. By default that bool is marshaled as a
  /// 4-byte value.
  /// </summary>
  public static bool IsNamespace(
    nint pThis,
    nint sdyalog,
    nint ac,
    [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))]
    string name) =>
    Types.IsNamespace(new Workspace(sdyalog), ac, name);

  /// <summary>
  /// handle travels with the name to Types.IsType, which supplies the int result.
  /// </summary>
  public static int IsType(
   nint pThis,
   nint sdyalog,
   nint ac,
   [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))]
    string name,
   nint handle) =>
   Types.IsType(new Workspace(sdyalog), ac, name, handle);

  public static nint GetTypeOf(
    nint pThis,
    nint sdyalog,
    nint ac,
    [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))]
    string name)
  {
    // Types.GetTypeOf is tried first, and Type.GetType is the fallback. For example,
    // "System.String" still resolves even when ac yields nothing. If both return null,
    // GCHANDLE.Create receives null.
    var ty = Types.GetTypeOf(ac, name) ?? Type.GetType(name);
    return GCHANDLE.Create(ty);
  }

  public static int GetClassTree(
    nint pThis,
    nint sdyalog,
    nint obj,
    nint type,
    nint plp) =>
    Types.GetClassTree(new Workspace(sdyalog), obj, type, plp);


  public static int delObjectToPock(IntPtr pThis, IntPtr sdyalog, IntPtr vlp, IntPtr handle, int destroy)
  {
    // The object is read from handle and written into the pocket at vlp before any destroy, so the
    // handle stays valid for the read. When destroy is nonzero the handle is freed and must not be
    // used again. The method always returns 0.
    var lp = new LOCALP(new Workspace(sdyalog), vlp);
    lp.objtopock(GCHANDLE.Object(handle));
    if (destroy != 0)
      GCHANDLE.Destroy(handle);
    return 0;
  }

  /// <summary>
  /// These delegate types mirror the entry points above so that each can be bound with matching
  /// marshaling. Every one leads with pThis and sdyalog except BinAppDomain_delegate and
  /// LoadCoreBridge_delegate.
  /// </summary>
  public delegate void BinAppDomain_delegate();

  internal delegate int CallBaseConstructor_delegate(nint pThis, nint sdyalog, nint um_args);

  internal delegate int CallDispose_delegate(nint pThis, nint sdyalog, nint handles, int n);

  /// <summary>
  /// Binds to doCast, and its parameters follow doCast in order.
  /// </summary>
  internal delegate nint Cast_delegate(nint pThis, nint sdyalog, int code, nint type, nint handle, nint args);

  /// <summary>
  /// The error parameter corresponds to en in CreateTelsalinException, and the three strings use
  /// the wide-character marshaler on both sides.
  /// </summary>
  internal delegate nint CreateTelsalinException_delegate(
    nint pThis,
    nint sdyalog,
    int error,
    [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))]
    string msg,
    [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))]
    string stack,
    [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))]
    string source,
    nint inner);

  internal delegate nint CreateException_delegate(nint pThis, nint sdyalog, nint lp);

  public delegate int CreateNetThread_delegate(nint pThis, nint sdyalog, nint vp);

  public delegate int CreateTypedDelegate_delegate(nint pThis, nint sdyalog, nint type, nint lp, int idx);

  internal delegate int Destroy_delegate(nint pThis, nint sdyalog, nint handle, int dispose);

  internal delegate int DumpHandlesToPocket_delegate(nint pThis, nint sdyalog, nint lp);

  internal delegate nint DupHandle_delegate(nint pThis, nint sdyalog, nint handle);

  internal delegate int EmitField_delegate(nint pThis, nint sdyalog, nint ws, nint ns, nint um_args);

  internal delegate int EmitFunction_delegate(
    nint pThis,
    nint sdyalog,
    nint ws,
    nint ns,
    [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))]
    string name,
    nint info);

  public delegate nint EnumeratorCreate_delegate(nint pThis, nint sdyalog, nint handle);

  public delegate int EnumeratorGetAll_delegate(nint pThis, nint sdyalog, nint handle, nint lp);

  public delegate int EnumeratorGetNext_delegate(nint pThis, nint sdyalog, nint handle, nint lp);

  internal delegate int ExecuteMethod_delegate(nint pThis, nint sdyalog, nint um_args);

  internal delegate int FinalizeNamespace_delegate(nint pThis, nint sdyalog, nint obj, nint um_args);

  internal delegate nint FinalizeWorkspace_delegate(nint pThis, nint sdyalog, nint obj, nint um_args);

  internal delegate int FindBaseConstructorMatch_delegate(nint pThis, nint sdyalog, nint um_args);

  public delegate nint FindNetDefaultProp_delegate(nint pThis, nint sdyalog, nint obj_and_indexer, nint type, nint fnsyn);

  public delegate int FindOverrideTargets_delegate(nint pThis, nint sdyalog, nint type, nint asms, nint fn);

  public delegate int FindPropMatch_delegate(nint pThis, nint sdyalog, nint um_args);

  public delegate int GetClassTree_delegate(nint pThis, nint sdyalog, nint obj, nint type, nint pLOCALP);

  public delegate nint GetConstructors_delegate(nint pThis, nint sdyalog, nint type, nint flags);

  internal delegate int GetExceptionMessage_delegate(nint pThis, nint sdyalog, nint handle, nint cp, int elsize, int mlen);

  public delegate int GetField_delegate(nint pThis, nint sdyalog, nint handle, nint method, nint p_args);

  public delegate int GetMembers_delegate(
    nint pThis,
    nint sdyalog,
    nint handle,
    nint type,
    nint lp,
    int classes,
    int NonPublic,
    [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))]
    string cp);

  internal delegate int GetMethodDisplayForm_delegate(nint pThis, nint sdyalog, nint um_args);

  public delegate nint GetMyType_delegate(
    nint pThis,
    nint sdyalog,
    nint type,
    nint ass,
    [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))]
    string name);

  public delegate int GetNthStackSection_delegate(nint pThis, nint sdyalog, nint lp, int n);

  public delegate int GetProperty_delegate(nint pThis, nint sdyalog, nint um_args);

  public delegate int GetTypeFlags_delegate(nint pThis, nint sdyalog, nint type);

  public delegate nint GetTypeOf_delegate(
    nint pThis,
    nint sdyalog,
    nint ac,
    [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))]
    string name);

  public delegate int IsInterfaceMethod_delegate(
    nint pThis,
    nint sdyalog,
    nint type,
    [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))]
    string name);

  public delegate int IsMember_delegate(
    nint pThis,
    nint sdyalog,
    nint handle,
    nint type,
    [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))]
    string name,
    nint p_fsyn,
    nint p_list,
    int iflags);

  /// <summary>
  /// The bool return matches IsNamespace, the only entry point here that returns bool.
  /// </summary>
  public delegate bool IsNamespace_delegate(
    nint pThis,
    nint sdyalog,
    nint ac,
    [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))]
    string name);

  public delegate int IsType_delegate(
    nint pThis,
    nint sdyalog,
    nint ac,
    [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))]
    string name,
    nint handle);

  public delegate nint LoadAssemblies_delegate(
    nint pThis,
    nint sdyalog,
    nint domain,
    nint ac,
    [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))]
    string names);

  /// <summary>
  /// Takes only the domain name as a wide string, matching LoadCoreBridge.
  /// </summary>
  public delegate nint LoadCoreBridge_delegate(
    [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))]
    string domain_name);

  public delegate int NameIsEvent_delegate(
    nint pThis,
    nint sdyalog,
    nint handle,
    nint type,
    [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))]
    string event_name);

  internal delegate int NewCoreExe_delegate(nint pThis, nint sdyalog, nint um_args, nint ptrs);

  internal delegate nint NewNamespace_delegate(nint pThis, nint sdyalog, nint ws, nint um_args);

  internal delegate nint NewWorkspace_delegate(nint pThis, nint sdyalog, nint um_args, nint ptrs);

  /// <summary>
  /// Matches the three-argument OutputDebugText overload, which passes newline false.
  /// </summary>
  public delegate int OutputDebugText_delegate(
    nint pThis,
    nint sdyalog,
    [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))]
    string text);

  public delegate int ReleaseSemaphore_delegate(nint pThis, nint sdyalog, nint handle);

  internal delegate int RunOperator_delegate(nint pThis, nint sdyalog, nint args, nint hl, nint hr, nint rslt, int fn);

  public delegate int SenseSearch_delegate(
    nint pThis,
    nint sdyalog,
    nint ac,
    nint lp,
    [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))]
    string quns,
    [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))]
    string sp);

  /// <summary>
  /// The event name and function are plain pointers here as well, so no string marshaling happens
  /// on this path.
  /// </summary>
  internal delegate int SetEventHandlerWeak_delegate(
    nint pThis,
    nint sdyalog,
    nint handle,
    int idx,
    nint events,
    nint space,
    nint classdef,
    nint event_name,
    nint fn);

  public delegate int SetField_delegate(nint pThis, nint sdyalog, nint handle, nint method, nint p_args);

  public delegate int SetProperty_delegate(nint pThis, nint sdyalog, nint um_args);

  public delegate int delObjectToPock_delegate(nint pThis, nint sdyalog, nint lp, nint handle, int destroy);

  public delegate nint delPockToType_delegate(nint pThis, nint sdyalog, nint lp, nint trslt, int raise);

  public delegate int doToString_delegate(nint pThis, nint sdyalog, nint handle, nint type, nint plp);
}
