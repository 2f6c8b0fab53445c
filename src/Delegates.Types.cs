/*
 * Declares one delegate type per native entry point in Delegates, each repeating the return type
 * and parameter order of the method with the same name. String parameters carry the wchar_t custom
 * marshaler, so wide-character text from native callers is converted to managed strings.
 * Parameters without it, such as the UTF-8 event name pointers, stay raw addresses. nint and
 * IntPtr are the same C# type, so signatures that mix the two still line up with their methods.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;

namespace Telsalin.CoreBridge
{
  static partial class Delegates
  {
    /// <summary>
    /// Like the methods, nearly every signature begins with pThis and then sdyalog, both as raw
    /// pointer-sized values.
    /// </summary>
    internal delegate int CallBaseConstructor_delegate(nint pThis, nint sdyalog, nint um_args);

    internal delegate int CallDispose_delegate(nint pThis , nint sdyalog, nint handles, int n);

    internal delegate nint Cast_delegate(nint pThis, nint sdyalog, int code, nint type, nint handle, nint args);

    public delegate nint ConstructType_delegate(nint pThis, nint sdyalog, nint classtype, nint argtypes);

    /// <summary>
    /// The error arrives as a plain int; the method casts it to Error to choose which exception
    /// type to build.
    /// </summary>
    internal delegate IntPtr CreateTelsalinException_delegate(nint pThis, nint sdyalog, int error,
      [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))] string msg ,
      [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))] string stack ,
      [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))] string source, nint inner);

    internal delegate nint CreateException_delegate(nint pThis, nint sdyalog, nint lp);

    public delegate int CreateNetThread_delegate(nint pThis, nint sdyalog, nint vp);

    public delegate int CreateTypedDelegate_delegate(nint pThis, nint sdyalog, nint type, nint lp , int idx);

    internal delegate int Destroy_delegate(nint pThis, nint sdyalog, nint handle, int dispose);

    internal delegate int DumpHandlesToPocket_delegate(nint pThis, nint sdyalog, nint lp);

    internal delegate IntPtr DupHandle_delegate(nint pThis, nint sdyalog, nint handle);

    internal delegate int EmitField_delegate(nint pThis, nint sdyalog, nint ws, nint ns, nint um_args);

    internal delegate int EmitFunction_delegate(nint pThis, nint sdyalog, nint ws, nint ns, 
      [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))] string name , nint info);

    /// <summary>
    /// EnumeratorCreate returns the enumerator handle that EnumeratorGetAll later takes as its
    /// handle argument.
    /// </summary>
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

    public delegate nint GetConstructors_delegate(nint pThis, nint sdyalog, nint type , nint flags);

    /// <summary>
    /// cp is passed as a raw pointer with no marshaling declared; elsize and mlen travel beside it
    /// as ints.
    /// </summary>
    internal delegate int GetExceptionMessage_delegate(nint pThis, nint sdyalog, IntPtr handle, nint cp, int elsize, int mlen);

    public delegate int GetField_delegate(nint pThis, nint sdyalog, nint handle, nint method, nint p_args);

    public delegate nint GetGenericArgument_delegate(nint pThis, nint sdyalog, nint type , int index);

    internal delegate IntPtr GetGenericParameter_delegate(nint pThis, nint sdyalog, nint obj, 
      [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))] string name);

    public delegate int GetGenericParameters_delegate(nint pThis, nint sdyalog, nint type, nint lp);

    /// <summary>
    /// classes and NonPublic are ints rather than bools, so they cross as plain 32-bit values
    /// without bool marshaling.
    /// </summary>
    public delegate int GetMembers_delegate(nint pThis, nint sdyalog, nint handle, nint type, nint lp, int classes, int NonPublic, 
      [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))] string cp);

    internal delegate int GetMethodDisplayForm_delegate(nint pThis, nint sdyalog, nint um_args);

    public delegate nint GetMyType_delegate(nint pThis, nint sdyalog, nint type , nint ass, 
      [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))] string name);

    public delegate int GetNthStackSection_delegate(nint pThis, nint sdyalog, nint lp , int n);

    public delegate int GetOverloadTypes_delegate(nint pThis, nint sdyalog, nint type, nint overload_types, int max_overloads);

    public delegate int GetProperty_delegate(nint pThis, nint sdyalog, nint um_args);

    public delegate int GetTypeFlags_delegate(nint pThis, nint sdyalog, nint type);

    public delegate nint GetTypeOf_delegate(nint pThis, nint sdyalog, nint ac, 
      [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))] string name);

    public delegate int IsInterfaceMethod_delegate(nint pThis, nint sdyalog, nint type, 
      [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))] string name);

    public delegate int IsMember_delegate(nint pThis, nint sdyalog, nint handle, nint type,
      [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))] string name , nint p_fsyn , nint p_list, int iflags);

    /// <summary>
    /// This is the only delegate returning bool. With no MarshalAs on the return, the runtime
    /// marshals it as a four-byte Win32 BOOL, so the native side reads a 32-bit value.
    /// </summary>
    public delegate bool IsNamespace_delegate(nint pThis, nint sdyalog, nint ac, 
      [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))] string name);

    public delegate int IsType_delegate(nint pThis, nint sdyalog, nint ac, 
      [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))] string name, nint handle);

    /// <summary>
    /// names is the single wide string that LoadAssemblies receives as all_names.
    /// </summary>
    public delegate nint LoadAssemblies_delegate(nint pThis, nint sdyalog, nint domain, nint ac, 
      [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))] string names);

    /// <summary>
    /// This is the only signature without pThis and sdyalog; it takes just the marshaled
    /// domain_name.
    /// </summary>
    public delegate nint LoadCoreBridge_delegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))] string domain_name);

    public delegate int MakeGenericFunction_delegate(nint pThis, nint sdyalog, nint fn, nint types, nint rslt);

    public delegate int NameIsEvent_delegate(nint pThis, nint sdyalog, nint handle, nint type, 
      [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))] string event_name);


    internal delegate int NewCoreExe_delegate(nint pThis, nint sdyalog, nint um_args, nint ptrs);

    internal delegate nint NewNamespace_delegate(nint pThis, nint sdyalog, nint ws, nint um_args);

    internal delegate nint NewWorkspace_delegate(nint pThis, nint sdyalog, nint um_args, nint ptrs);

    /// <summary>
    /// Matches the three-argument OutputDebugText overload, the one that takes pThis and sdyalog.
    /// </summary>
    public delegate int OutputDebugText_delegate(nint pThis, nint sdyalog, 
      [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))] string text);

    public delegate int ReleaseSemaphore_delegate(nint pThis, nint sdyalog, nint handle);

    /// <summary>
    /// fn is the int form of Operators.Token; RunOperator casts it back before dispatching.
    /// </summary>
    internal delegate int RunOperator_delegate(nint pThis, nint sdyalog, nint args, nint hl, nint hr, nint rslt, int fn);

    public delegate int SenseSearch_delegate(nint pThis, nint sdyalog, nint ac, nint lp, 
      [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))] string quns, 
      [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(Interop.wchar_t.Marshaler))] string sp);

    /// <summary>
    /// event_name and fn stay nint instead of marshaled strings, matching the UTF-8 pointers
    /// SetEventHandlerWeak forwards undecoded.
    /// </summary>
    internal delegate int SetEventHandlerWeak_delegate(nint pThis, nint sdyalog, nint handle, int idx, nint events, 
      nint space, nint classdef, nint event_name, nint fn);

    public delegate int SetField_delegate(nint pThis, nint sdyalog, nint handle, nint method, nint p_args);

    public delegate int SetProperty_delegate(nint pThis, nint sdyalog, nint um_args);

    internal delegate int UpdateBaseType_delegate(nint pThis, nint sdyalog, nint obj, nint basetype);

    internal delegate int UpdateInterfaces_delegate(nint pThis, nint sdyalog, nint obj, nint iface);


    /// <summary>
    /// handle is declared as IntPtr here, the same type as the nint parameter of delObjectToPock,
    /// so the signatures match.
    /// </summary>
    public delegate int delObjectToPock_delegate(nint pThis, nint sdyalog, nint lp, IntPtr handle, int destroy);

    public delegate nint delPockToType_delegate(nint pThis, nint sdyalog, nint lp, IntPtr trslt, int raise);

    /// <summary>
    /// This is the only delegate with a void return; doGetVersion passes plp on to
    /// CoreBridge.doGetVersion instead of returning a value.
    /// </summary>
    public delegate void doGetVersion_delegate(nint pThis, nint sdyalog, nint plp);

    public delegate int doToString_delegate(nint pThis, nint sdyalog, nint handle, nint type, nint plp);

  }
}
