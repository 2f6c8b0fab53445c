/*
 * Declares the bridge's fixed numeric codes as plain and flag enumerations, plus Thunks, a block
 * of pointer-sized fields with sequential layout. The enum values, not their names, carry the
 * meaning, so changing a number changes it for every user of that member. Thunks has no methods,
 * and its 104 IntPtr fields are laid out in declaration order, so that order fixes its layout.
 */
using System.Runtime.InteropServices;
using System;

namespace Telsalin.CoreBridge
{
    /// <summary>
    /// Members run from 0 through 14 with no gaps, so each value can also serve as a zero-based
    /// position among the fifteen members; inserting one in the middle renumbers every later
    /// member.
    /// </summary>
    public enum POCKET_CONSTANTS
    {

        NC_BOOL0 = 0,
        NC_BOOL1 = 1,
        NC_NZILDE = 2,
        NC_CZILDE = 3,
        NC_COMMA0 = 4,
        NC_COMMA1 = 5,
        NC_COMMA2 = 6,
        NC_SBLANK = 7,
        NC_NULL = 8,
        NC_ENCLOSED_CZILDE = 9,
        NC_ENCLOSED_NZILDE = 10,
        NC_NEG1 = 11,
        NC_TELSALIN = 12,
        NC_QUAD_A = 13,
        NC_QUAD_D = 14,
    }

    /// <summary>
    /// Values fall from LOCALP at 300 to IMPLICIT at 2, with NONE at -1 below every other member,
    /// so only their relative order shows up in a comparison; there is a gap between TUPLE at 20
    /// and GENERIC at 4.
    /// </summary>
    public enum WEIGHT
    {
        LOCALP = 300,
        EXACT = 200,
        INTS = 100,
        ENUM = 75,
        CAST = 50,
        TUPLE = 20,

        GENERIC = 4,
        CAST_TO_DELEGATE = 3,
        IMPLICIT = 2,
        NONE = -1
    }




    /// <summary>
    /// Types of syncronisation units
    /// </summary>
    [Flags]
    enum fSYN
    {
        /// <summary>
        /// Convert FROM APL
        /// </summary>
        fsynRARG = 4,

        /// <summary>
        /// Convert TO APL
        /// </summary>
        fsynRSLT = 32
    }

    /// <summary>
    /// This is how we can tell CLRUser{X32,X64} what the data types
    /// are.
    /// </summary>
    public enum TYPE
    {
        /// <summary>
        /// These numbers are not single bits: 7 holds the bits of both 3 and 5, and 15 holds all of
        /// them, so a bitwise test for TYPEDEFUNCT's bits also matches TYPEGEN and TYPESIMPLE.
        /// </summary>
        TYPEDEFUNCT = 3,
        TYPESTACK = 5,
        TYPEGEN = 7,
        TYPESIMPLE = 15
    }

#pragma warning disable CS0649 // Field is never assigned to, and will always have its default value
    /// <summary>
    /// No C# assignment sets these fields, which is why CS0649 is silenced. With Sequential layout
    /// and every field an IntPtr, each field's offset is its index times IntPtr.Size. Load, the
    /// fifth field, sits at 4 × 8 = 32 bytes in a 64-bit process and at 16 in a 32-bit one, and the
    /// whole struct is 832 or 416 bytes. Inserting, removing or reordering a field shifts every
    /// later offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]

    internal struct Thunks
    {
        internal IntPtr is_valid;
        internal IntPtr domain_id;
        internal IntPtr debug_AppDomainName;
        internal IntPtr GetBridgeInfo;
        internal IntPtr Load;
        internal IntPtr NameIsEvent;
        internal IntPtr GetTypeFlags;
        internal IntPtr GetTypeBuilder;
        internal IntPtr IsMember;
        internal IntPtr IsInterfaceMethod;
        internal IntPtr Destroy;
        internal IntPtr GetDesc;
        internal IntPtr GetProperty;
        internal IntPtr SetProperty;
        internal IntPtr SetEventHandlerWeak;
        internal IntPtr GetEventHandler;
        internal IntPtr GetField;
        internal IntPtr SetField;
        internal IntPtr IsType;
        internal IntPtr IsNamespace;
        internal IntPtr IsTypeOrNamespace;
        internal IntPtr NewWorkspace;
        internal IntPtr NewCoreExe;
        internal IntPtr NewNamespace;
        internal IntPtr EmitFunction;
        internal IntPtr EmitField;
        internal IntPtr EmitEvent;
        internal IntPtr RaiseEvent;
        internal IntPtr GetEventArgs;
        internal IntPtr FinalizeNamespace;
        internal IntPtr FinalizeWorkspace;
        internal IntPtr CreateTelsalinException;
        internal IntPtr CreateException;
        internal IntPtr CallBaseConstructor;
        internal IntPtr GetMethodDisplayForm;
        internal IntPtr ExecuteMethod;
        internal IntPtr BridgeStop;
        internal IntPtr LoadAssembly;
        internal IntPtr LoadAssemblies;
        internal IntPtr Cast;
        internal IntPtr Compact;
        internal IntPtr ListAllMetaData;
        internal IntPtr InstallMetaDataForType;
        internal IntPtr InUse;
        internal IntPtr DisplayException;
        internal IntPtr GetExceptionMessage;
        internal IntPtr SameReference;
        internal IntPtr GetTypeOf;
        internal IntPtr ReadUnicodeFile;
        internal IntPtr DupHandle;
        internal IntPtr _Sync;
        internal IntPtr doToString;
        internal IntPtr InSysError;
        internal IntPtr Break;
        internal IntPtr GetConstructors;
        internal IntPtr SortRefArray;
        internal IntPtr EmitDestroy;
        internal IntPtr EnumeratorCreate;
        internal IntPtr EnumeratorGetNext;
        internal IntPtr EnumeratorGetAll;
        internal IntPtr RunOperator;
        internal IntPtr RunmOperator;
        internal IntPtr GetBaseImplementation;
        internal IntPtr ClearAppDomain;
        internal IntPtr GetNthStackSection;
        internal IntPtr delObjectToPock;
        internal IntPtr FindMethodMatch;
        internal IntPtr FindBaseConstructorMatch;
        internal IntPtr FindPropMatch;
        internal IntPtr delPockToType;
        internal IntPtr delPockToTypes;
        internal IntPtr CreateNetThread;
        internal IntPtr AbortNetThread;
        internal IntPtr SetThunks;
        internal IntPtr ExitApplication;
        internal IntPtr RemoveAllEvents;
        internal IntPtr GetControlHandle;
        internal IntPtr GetMembers;
        internal IntPtr GetDefaultProperty;
        internal IntPtr SetDefaultProperty;
        internal IntPtr FindNetDefaultProp;
        internal IntPtr GetMyType;
        internal IntPtr GetClassTree;
        internal IntPtr GetMemberFlags;
        internal IntPtr FindOverrideTargets;
        internal IntPtr CheckThreadAbort;
        internal IntPtr SetUnicodeTable;
        internal IntPtr ClassImplementsMember;
        internal IntPtr NetControlLoad;
        internal IntPtr NetControlGetIUnknown;
        internal IntPtr SetDataTableContents;
        internal IntPtr GetDataTableContents;
        internal IntPtr SenseSearch;
        internal IntPtr CreateTypedDelegate;
        internal IntPtr NewDataBoundHandler;
        internal IntPtr DataBoundSendChanged;
        internal IntPtr GetAppDomainHandle;
        internal IntPtr CallDispose;
        internal IntPtr DumpObjectsToPocket;
        internal IntPtr ReleaseSemaphore;
        internal IntPtr CreateSemaphore;
        internal IntPtr FreeSemaphore;
        internal IntPtr WaitSemaphore;
        /// <summary>
        /// OutputDebugText is the last field, at 103 × IntPtr.Size (824 bytes on 64-bit); a field
        /// added after it leaves every earlier offset unchanged.
        /// </summary>
        internal IntPtr OutputDebugText;
    }
#pragma warning restore CS0649 // Field is never assigned to, and will always have its default value
}
