/*
 * Declares the numeric vocabulary shared by both sides of the interpreter link. It has plain enums
 * whose members are fixed codes, [Flags] enums whose members are bits to be OR-ed together, and
 * one struct of pointer-sized slots. There are no methods here, and other code reads and writes
 * these values by number, so each member's integer value, not its name, is what both sides agree
 * on. Renumbering or reordering a member, or a Thunks field, silently changes what the other side
 * receives.
 */
using System;
using System.Collections.Concurrent;
using System.Dynamic;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using System.Security.Cryptography;
using Telsalin.CoreBridge;

using Telsalin.CoreBridge.ExportStructs;        // bridge ABI (def/ used by both directions)


namespace Telsalin.CoreBridge
{
    /// <summary>
    /// Each member is one bit, so they combine, e.g. IN | OUT | OPTIONAL is 0b01011 = 11. The bit
    /// values match ArgFlags one for one, so a cast between the two keeps the meaning.
    /// </summary>
    [Flags]
    internal enum ARG_TYPES
    {
        IN = 0b00001,
        OUT = 0b00010,
        MODIFY = 0b00100,
        OPTIONAL = 0b01000,
        ALLOW_VOID = 0b10000
    }

    /// <summary>
    /// Single bits 1, 2, 4, 8 and 16 that may be combined; IS_MEMBER_EXTENSION is 16, the fifth
    /// bit, written with one more binary digit than the rest.
    /// </summary>
    [Flags]
    internal enum IS_MEMBER_TYPE
    {
        IS_MEMBER_BASE = 0b0001,
        IS_MEMBER_NEWED = 0b0010,
        IS_MEMBER_SERVER = 0b0100,
        IS_MEMBER_INTERFACE = 0b1000,
        IS_MEMBER_EXTENSION = 0b10000
    }

    /// Represents all data types supported by Telsalin APL.
    /// See help for more information about each type
    public enum ELTYPE
    {
        /// <summary>
        /// NONE is -1, outside the run that starts at 0, so default(ELTYPE) is APLNCHAR, not NONE.
        /// </summary>
        NONE = -1,
        APLNCHAR = 0,
        APLBOOL = 1,
        /// <summary>
        /// Members without an initializer take the previous value plus one, so APLSINT is 2 and
        /// APLDECF_BID is 14; inserting a member here shifts every later code.
        /// </summary>
        APLSINT,
        APLINTG,
        APLLONG,
        APLDOUB,
        APLPNTR,
        APLWCHAR8,
        APLWCHAR16,
        APLWCHAR32,
        APLCMPX,
        APLRATS,
        APLDECF_DPD,
        APLQUAD,
        APLDECF_BID,
        /// <summary>
        /// An alias, not a new code: APLDECF and APLDECF_BID are both 14, so converting 14 back to
        /// a name may give either one.
        /// </summary>
        APLDECF = APLDECF_BID,
        /// <summary>
        /// Set explicitly to 101, so a member added between APLDECF and NET_BYTE would continue
        /// from 15, and one added after NET_BYTE from 102.
        /// </summary>
        NET_BYTE = 101
    }

    /// Enumeration of Telsalin Errors
    public enum Error
    {
        /// <summary>
        /// Hex codes with gaps: ELENGTH is 5, EDOMAIN 11, ENONCE 16 and EEXCEPTION 90;
        /// default(Error) is 0, which is ENONE.
        /// </summary>
        ENONE = 0x0,
        EWSFULL = 0x1,
        ESYNTAX = 0x2,
        ELENGTH = 0x5,
        EDOMAIN = 0xB,
        ENONCE = 0x10,
        EEXCEPTION = 0x5A,
        /// <summary>
        /// These two are 0x8006 and 0x8007 (32774 and 32775), far from the low codes above.
        /// </summary>
        EXTERNCUTBACKERROR  = 0x8006,
        EXTERNRESETERROR = 0x8007,
        /// <summary>
        /// The interpreter's codes for a .NET NotImplementedException and NotSupportedException,
        /// after the extern codes.
        /// </summary>
        NET_NOT_IMPLEMENTED_EXCEPTION = 0x8008,
        NET_NOT_SUPPORTED_EXCEPTION = 0x8009,
    }

    /// <summary>
    /// Enumeration of pocket constants
    /// </summary>
    public enum POCKET_CONSTANTS
    {
        /// <summary>
        /// Only the first slot has an initializer and the rest count up by one, so NC_COMMA0 is 4,
        /// NC_NULL 8 and NC_QUAD_D 14, giving 15 slots; inserting a name renumbers every slot after
        /// it.
        /// </summary>
        NC_BOOL0 = 0
    , NC_BOOL1
    , NC_NZILDE
    , NC_CZILDE
    , NC_COMMA0
    , NC_COMMA1
    , NC_COMMA2
    , NC_SBLANK
    , NC_NULL
    , NC_ENCLOSED_CZILDE
    , NC_ENCLOSED_NZILDE
    , NC_NEG1
    , NC_TELSALIN
    , NC_QUAD_A
    , NC_QUAD_D
    }



    /// <summary>
    /// Bits 4 and 32, combining to 36; zero has no name.
    /// </summary>
    [Flags]
    internal enum fSYN
    {
        fsynRARG = 4,
        fsynRSLT = 32,
    }

    /// <summary>
    /// Not [Flags], yet the values overlap in bits: 7 (0b0111) and 15 (0b1111) contain every bit of
    /// 3 (0b0011), so a mask test for TYPEDEFUNCT would also match TYPEGEN and TYPESIMPLE; compare
    /// these by equality.
    /// </summary>
    public enum TYPE
    {
        TYPEDEFUNCT = 3,
        TYPESTACK = 5,
        TYPEGEN = 7,
        TYPESIMPLE = 15,
    }

    /// <summary>
    /// An enumeration denoting the syntactic weaights of an argument
    /// </summary>
    public enum WEIGHT : int
    {
        /// <summary>
        /// Values fall strictly from LOCALP 300 to IMPLICIT 2, with NONE at -1 below them all;
        /// default(WEIGHT) is 0, which matches no member.
        /// </summary>
        LOCALP = 300,
        EXACT = 200,
        INTS = 100,
        ENUM = 75,
        CAST = 50,
        TUPLE = 20,
        GENERIC = 4,
        CAST_TO_DELEGATE = 3,
        IMPLICIT = 2,
        NONE = -1,
        /// <summary>
        /// An object for an object parameter is exact, yet a parameter of its own type wins.
        /// </summary>
        EXACT_BUT_GENERIC_OBJECT = EXACT - 1,
        /// <summary>
        /// A null handle ranks as Converters.IsObject ranks null for a nullable type.
        /// </summary>
        HANDLE_NULL = CAST,
        /// <summary>
        /// A function converts to a delegate as a cast does, above object's GENERIC; a derived
        /// function ranks just below a named one.
        /// </summary>
        FUN = CAST,
        DER = CAST - 1,
    }

    /// <summary>
    /// Field order is the layout: a C# struct is sequential by default and every field is an nint,
    /// so field k sits at k times IntPtr.Size bytes. Load, the fifth field, is at offset 32 in a
    /// 64-bit process, and the 111 fields take 888 bytes there (444 in 32-bit). Moving, adding or
    /// removing a field shifts every offset after it.
    /// </summary>
    internal struct Thunks
    {
        internal nint is_valid;
        internal nint domain_id;
        internal nint debug_AppDomainName;
        internal nint GetBridgeInfo;
        internal nint Load;
        internal nint NameIsEvent;
        internal nint GetTypeFlags;
        internal nint GetTypeBuilder;
        internal nint IsMember;
        internal nint IsInterfaceMethod;
        internal nint Destroy;
        internal nint GetDesc;
        internal nint GetProperty;
        internal nint SetProperty;
        internal nint SetEventHandlerWeak;
        internal nint GetEventHandler;
        internal nint GetField;
        internal nint SetField;
        internal nint IsType;
        internal nint IsNamespace;
        internal nint IsTypeOrNamespace;
        internal nint NewWorkspace;
        internal nint NewCoreExe;
        internal nint NewNamespace;
        internal nint EmitFunction;
        internal nint EmitField;
        internal nint EmitEvent;
        internal nint RaiseEvent;
        internal nint GetEventArgs;
        internal nint FinalizeNamespace;
        internal nint FinalizeWorkspace;
        internal nint CreateTelsalinException;
        internal nint CreateException;
        internal nint CallBaseConstructor;
        internal nint GetMethodDisplayForm;
        internal nint ExecuteMethod;
        internal nint BridgeStop;
        internal nint LoadAssembly;
        internal nint LoadAssemblies;
        internal nint Cast;
        internal nint Compact;
        internal nint ListAllMetaData;
        internal nint InstallMetaDataForType;
        internal nint InUse;
        internal nint DisplayException;
        internal nint GetExceptionMessage;
        internal nint SameReference;
        internal nint GetTypeOf;
        internal nint ReadUnicodeFile;
        internal nint DupHandle;
        internal nint _Sync;
        internal nint doToString;
        internal nint InSysError;
        internal nint Break;
        internal nint GetConstructors;
        internal nint SortRefArray;
        internal nint EmitDestroy;
        internal nint EnumeratorCreate;
        internal nint EnumeratorGetNext;
        internal nint EnumeratorGetAll;
        internal nint RunOperator;
        internal nint RunmOperator;
        internal nint GetBaseImplementation;
        internal nint ClearAppDomain;
        internal nint GetNthStackSection;
        internal nint delObjectToPock;
        internal nint FindMethodMatch;
        internal nint FindBaseConstructorMatch;
        internal nint FindPropMatch;
        internal nint delPockToType;
        internal nint delPockToTypes;
        internal nint CreateNetThread;
        internal nint AbortNetThread;
        internal nint SetThunks;
        internal nint ExitApplication;
        internal nint RemoveAllEvents;
        internal nint GetControlHandle;
        internal nint GetMembers;
        internal nint GetDefaultProperty;
        internal nint SetDefaultProperty;
        internal nint FindNetDefaultProp;
        internal nint GetMyType;
        internal nint GetClassTree;
        internal nint GetMemberFlags;
        internal nint FindOverrideTargets;
        internal nint CheckThreadAbort;
        internal nint SetUnicodeTable;
        internal nint ClassImplementsMember;
        internal nint NetControlLoad;
        internal nint NetControlGetIUnknown;
        internal nint SetDataTableContents;
        internal nint GetDataTableContents;
        internal nint SenseSearch;
        internal nint CreateTypedDelegate;
        internal nint NewDataBoundHandler;
        internal nint DataBoundSendChanged;
        internal nint GetAppDomainHandle;
        internal nint CallDispose;
        internal nint DumpObjectsToPocket;
        internal nint ReleaseSemaphore;
        internal nint OutputDebugText;
        internal nint SendOutput;
        internal nint doGetVersion;
        internal nint GetGenericParameters;
        internal nint GetGenericArgument;
        internal nint GetGenericParameter;
        internal nint ConstructType;
        internal nint UpdateBaseType;
        internal nint UpdateInterfaces;
        internal nint MakeGenericFunction;
        /// <summary>
        /// Last slot; a field added after it grows the struct without moving any earlier offset.
        /// </summary>
        internal nint GetOverloadTypes;
    }
}

namespace Telsalin.CoreBridge.ExportStructs
{
    // -------------------------------------------------------------------
    // Bridge-side enums
    // -------------------------------------------------------------------

    [Flags]
    internal enum GCHANDLE_FLAGS : uint
    {
        /// <summary>
        /// Zero means no bit is set, so test for it by equality: Enum.HasFlag(GCHANDLE_NORMAL) is
        /// true for every value. The other members are single bits, e.g. GCHANDLE_WEAK |
        /// GCHANDLE_VALUETYPE is 10.
        /// </summary>
        GCHANDLE_NORMAL = 0,
        GCHANDLE_NO_SYNC = 1,
        GCHANDLE_WEAK = 2,
        GCHANDLE_FREED = 4,
        GCHANDLE_VALUETYPE = 8,
        GCHANDLE_SAVED = 16,
    }

    [Flags]
    internal enum EngineFlags : uint
    {
        /// <summary>
        /// ENGINE_F_NONE is 0 and every other member is a single bit, so any set of options fits in
        /// one uint.
        /// </summary>
        ENGINE_F_NONE = 0u,
        ENGINE_F_NOMESSAGES = 1u,
        ENGINE_F_CONSOLE = 2u,
        ENGINE_F_USEDOTNET = 4u,
        ENGINE_F_RUNTIME = 8u,
        ENGINE_F_XPLOOK = 16u,
        ENGINE_F_EXTERNAL_WS = 32u,
        ENGINE_F_DESCALC = 64u,
        ENGINE_F_DISABLE_IO = 128u,
        ENGINE_F_LOAD_DWS_FROM_MEMORY = 256u,
        ENGINE_F_LOAD_SCRIPT_FROM_MEMORY = 512u,
        ENGINE_F_LOAD_DWS = 1024u,
        ENGINE_F_LOAD_SCRIPT = 2048u,
        ENGINE_F_EMBEDDED = 4096u,
        ENGINE_F_AUTOOFF = 8192u,
        ENGINE_F_ALLOWOFF = 16384u,
        ENGINE_F_IN_DOTNET = 32768u,
        ENGINE_F_DYALOGEXE = 65536u,
        ENGINE_F_CHECKSTACK = 131072u,
        ENGINE_F_NO_ENVIRONMENT = 262144u,
        ENGINE_F_MULTIHOST = 524288u,
        ENGINE_F_SIGN_ASSEMBLY = 1048576u,
        ENGINE_F_SIGN_DELAY = 2097152u,
        /// <summary>
        /// The bits jump from bit 21 (ENGINE_F_SIGN_DELAY, 2097152) to bit 24 (16777216); 4194304
        /// and 8388608 have no name here.
        /// </summary>
        ENGINE_F_DELETEONUNLOAD = 16777216u,
        ENGINE_F_SINGLETHREADED = 33554432u,
        ENGINE_F_UNLOADWHENEMPTY = 67108864u,
    }

    /// <summary>
    /// Bits combine, e.g. a value with DOTNET_ISINTERFACE and DOTNET_ISGENERIC set is 1 | 4 = 5.
    /// </summary>
    [Flags]
    internal enum TypeFlags : uint
    {
        DOTNET_NONE = 0u,
        DOTNET_ISINTERFACE = 1u,
        DOTNET_ISSEALED = 2u,
        DOTNET_ISGENERIC = 4u,
        DOTNET_ISTYPEDEF = 8u,
    }

    /// <summary>
    /// Three single bits; a value with all of them set is 7.
    /// </summary>
    [Flags]
    internal enum InterfaceFnFlags : uint
    {
        DOTNET_INTERFACE_FN_IS_FN = 1u,
        DOTNET_INTERFACE_FN_ARGS = 2u,
        DOTNET_INTERFACE_FN_RSLT = 4u,
    }

    /// <summary>
    /// There are thirty-two members, one for each bit of the uint, from OOF_PUBLIC (bit 0) to
    /// OOF_CHANGED (bit 31), so this type has no free bit left.
    /// </summary>
    [Flags]
    internal enum CALLFLAGS : uint
    {
        OOF_PUBLIC = 1u,
        OOF_CTOR = 2u,
        OOF_METHOD = 4u,
        OOF_SETTER = 8u,
        OOF_GETTER = 16u,
        OOF_INSTANCE = 32u,
        OOF_SHARED = 64u,
        OOF_PROTECTED = 128u,
        OOF_WEBMETHOD = 256u,
        OOF_CCTOR = 512u,
        OOF_FINAL = 1024u,
        OOF_INDEXER = 2048u,
        OOF_OVERRIDE = 4096u,
        OOF_PRIVATE = 8192u,
        OOF_READONLY = 16384u,
        OOF_VIRTUAL = 32768u,
        OOF_OPERATOR = 65536u,
        OOF_DTOR = 131072u,
        OOF_VALIDATOR = 262144u,
        OOF_TRIGGER = 524288u,
        OOF_SHAPER = 1048576u,
        OOF_INTERFACEFN = 2097152u,
        OOF_INITTER = 4194304u,
        OOF_INTERFACEPROP = 8388608u,
        OOF_P_KEYED = 16777216u,
        OOF_P_NUMBERED = 33554432u,
        OOF_P_SIMPLE = 67108864u,
        OOF_P_DEFAULT = 134217728u,
        OOF_IMPLICIT_REF = 268435456u,
        OOF_P_DEPENDENCY = 536870912u,
        OOF_COERCER = 1073741824u,
        /// <summary>
        /// 2147483648 is 2^31; the literal has no u suffix, but a decimal literal above
        /// int.MaxValue is typed uint, so it fits the underlying type.
        /// </summary>
        OOF_CHANGED = 2147483648,
    }

    /// <summary>
    /// Despite [Flags], these are codes, not bits: ISOLATION_LOCAL (3) equals ISOLATION_APPLICATION
    /// | ISOLATION_ASSEMBLY, and 101 also has bit 0 set, so compare these values by equality.
    /// </summary>
    [Flags]
    internal enum ISOLATION : uint
    {
        ISOLATION_PROCESS = 0u,
        ISOLATION_APPLICATION = 1u,
        ISOLATION_ASSEMBLY = 2u,
        ISOLATION_LOCAL = 3u,
        ISOLATION_DATA = 100u,
        ISOLATION_ASEXE = 101u,
    }

    [Flags]
    internal enum ArgFlags : uint
    {
        /// <summary>
        /// ARG_IS_IN | ARG_IS_MODIFY is 5, and all five bits together make 31.
        /// </summary>
        ARG_IS_IN = 1u,
        ARG_IS_OUT = 2u,
        ARG_IS_MODIFY = 4u,
        ARG_IS_OPTIONAL = 8u,
        ARG_ALLOW_VOID = 16u,
    }
}

namespace Telsalin.CoreBridge.SyncStructs
{
    [Flags]
    internal enum MethodFlags
    {
        /// <summary>
        /// DEFAULT is 0 and the rest are single bits, so SAVE_AS_OBJECT | EXTENSION is 5, and
        /// DEFAULT is the value left when none is set.
        /// </summary>
        SYNC_METHOD_DEFAULT = 0,
        SYNC_METHOD_SAVE_AS_OBJECT = 1,
        SYNC_METHOD_FORCE_RESULT = 2,
        SYNC_METHOD_EXTENSION = 4,
    }

    [Flags]
    internal enum SyncError
    {
        /// <summary>
        /// Each member is a distinct negative code; as two's-complement ints they share high bits,
        /// so use equality rather than bit tests despite [Flags]. Zero has no name here.
        /// </summary>
        SYNC_ERROR_METHODNOTFOUND = -1,
        SYNC_ERROR_OBJECTNOTFOUND = -2,
        SYNC_ERROR_DATABOUND_GONE = -3,
        SYNC_ERROR_DATABOUND_NO_CONV = -4,
        SYNC_ERROR_DATABOUND_NO_NAME = -5,
        SYNC_ERROR_GENERIC = -6,
    }

    /// <summary>
    /// These are numbered states, not bits, despite [Flags]: SYNC_DONE_RUNMETHOD (3) has the same
    /// bits as SYNC_RUNMETHOD | SYNC_RUNNINGMETHOD, so compare states by equality.
    /// </summary>
    [Flags]
    internal enum SyncState : uint
    {
        /// <summary>
        /// SYNC_NEW is 0, so a zeroed state reads as SYNC_NEW. Most requests come as a pair whose
        /// DONE value is the DO value plus one, e.g. SYNC_DO_GETFIELD 13 and SYNC_DONE_GETFIELD 14.
        /// </summary>
        SYNC_NEW = 0u,
        SYNC_RUNMETHOD = 1u,
        SYNC_RUNNINGMETHOD = 2u,
        SYNC_DONE_RUNMETHOD = 3u,
        SYNC_FINISHED = 4u,
        SYNC_DO_GETINSTANCE = 5u,
        SYNC_DONE_GETINSTANCE = 6u,
        SYNC_DO_GETTEMPLATE = 7u,
        SYNC_DONE_GETTEMPLATE = 8u,
        SYNC_DO_STARTUPAPL = 9u,
        SYNC_DONE_STARTAPL = 10u,
        SYNC_DO_GETSTACK = 11u,
        SYNC_DONE_GETSTACK = 12u,
        SYNC_DO_GETFIELD = 13u,
        SYNC_DONE_GETFIELD = 14u,
        SYNC_DO_SETFIELD = 15u,
        SYNC_DONE_SETFIELD = 16u,
        SYNC_DO_GETPROP = 17u,
        SYNC_DONE_GETPROP = 18u,
        SYNC_DO_SETPROP = 19u,
        SYNC_DONE_SETPROP = 20u,
        SYNC_DO_CALLMETHOD = 21u,
        SYNC_DONE_CALLMETHOD = 22u,
        SYNC_DO_CREATEINSTANCE = 23u,
        SYNC_DONE_CREATEINSTANCE = 24u,
        SYNC_DO_TOSTRING = 25u,
        SYNC_DONE_TOSTRING = 26u,
        SYNC_DO_DISPOSE = 27u,
        SYNC_DONE_DISPOSE = 28u,
        SYNC_ERROR = 29u,
        SYNC_NORMAL = 30u,
        SYNC_THREAD_ABORTED = 31u,
        SYNC_REMOVE = 32u,
        SYNC_DO_UNLOADDOMAIN = 33u,
        SYNC_DONE_UNLOADDOMAIN = 34u,
        SYNC_DO_ASYNCGETPROP = 35u,
        SYNC_DONE_ASYNCGETPROP = 36u,
        SYNC_DO_ASYNCSETPROP = 37u,
        SYNC_DONE_ASYNCSETPROP = 38u,
        SYNC_DO_RAISEEVENT = 39u,
        SYNC_DONE_RAISEEVENT = 40u,
        SYNC_DO_ACCESSTRIGGER = 41u,
        SYNC_DONE_ACCESSTRIGGER = 42u,
        SYNC_DO_EXITPROCESS = 43u,
        SYNC_DONE_EXITPROCESS = 44u,
        SYNC_DO_OLEOP = 45u,
        SYNC_DONE_OLEOP = 46u,
        SYNC_DO_CALLBASECONSTRUCTOR = 47u,
        SYNC_DONE_CALLBASECONSTRUCTOR = 48u,
        SYNC_DO_ENUMERATORCREATE = 49u,
        SYNC_DONE_ENUMERATORCREATE = 50u,
        SYNC_DO_ENUMERATORGETALL = 51u,
        SYNC_DONE_ENUMERATORGETALL = 52u,
        /// <summary>
        /// An unpaired state: after it, the DO values are even (54, 56, 58, 60) until
        /// SYNC_ADDTHREAD (62), another single, makes them odd again. Whether a value is odd
        /// therefore says nothing about whether it is a request.
        /// </summary>
        SYNC_DONE_GOTMETHOD = 53u,
        SYNC_DO_OBJECTTOPOCK = 54u,
        SYNC_DONE_OBJECTTOPOCK = 55u,
        SYNC_DO_GETDESC = 56u,
        SYNC_DONE_GETDESC = 57u,
        SYNC_DO_GETMEMBERS = 58u,
        SYNC_DONE_GETMEMBERS = 59u,
        SYNC_DO_ISMEMBER = 60u,
        SYNC_DONE_ISMEMBER = 61u,
        SYNC_ADDTHREAD = 62u,
        SYNC_DO_ISTYPE = 63u,
        SYNC_DONE_ISTYPE = 64u,
        SYNC_DO_GETCONSTRUCTORS = 65u,
        SYNC_DONE_GETCONSTRUCTORS = 66u,
        SYNC_DO_FINDMETHODMATCH = 67u,
        SYNC_DONE_FINDMETHODMATCH = 68u,
        SYNC_DO_DATABIND = 69u,
        SYNC_DONE_DATABIND = 70u,
        SYNC_DO_ENDTHREAD = 71u,
        SYNC_DONE_ENDTHREAD = 72u,
        SYNC_DO_FREEWEAKREFERENCES = 73u,
        SYNC_DONE_FREEWEAKREFERENCES = 74u,
        /// <summary>
        /// The numbering skips 76 and 77: SYNC_DONE_SYNC_0 is 75 and SYNC_DO_DATABINDNOTIFY is 78.
        /// </summary>
        SYNC_DONE_SYNC_0 = 75u,
        SYNC_DO_DATABINDNOTIFY = 78u,
        SYNC_DONE_DATABINDNOTIFY = 79u,
        SYNC_DO_DWACALL = 80u,
        SYNC_DONE_DWACALL = 81u,
        /// <summary>
        /// SYNC_DO_DESTROY_INSTANCE (82) has no DONE partner; the next value, 83, is
        /// SYNC_FREE_THIS_LIBRARY.
        /// </summary>
        SYNC_DO_DESTROY_INSTANCE = 82u,
        SYNC_FREE_THIS_LIBRARY = 83u,
        SYNC_DONE_FREE_THIS_LIBRARY = 84u,
        SYNC_HAD_SYSERROR = 85u,
    }
}
