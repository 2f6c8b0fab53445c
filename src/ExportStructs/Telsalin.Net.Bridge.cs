/*
 * Declares uint-based flag enumerations for arguments, calls, engine options, GC handles,
 * isolation, interface functions and types. Most members are single bits that can be OR-ed
 * together, and the uint base makes room for bit 31.
 */
using System;

#pragma warning disable 8981
namespace Telsalin.CoreBridge.ExportStructs
{
    /// <summary>
    /// There are five single-bit values, so any mix fits in the low five bits; for example,
    /// ARG_IS_IN | ARG_IS_OUT is 3.
    /// </summary>
    [Flags]
    enum ArgFlags : uint
    {
        ARG_IS_IN = 1,
        ARG_IS_OUT = 2,
        ARG_IS_MODIFY = 4,
        ARG_IS_OPTIONAL = 8,
        ARG_ALLOW_VOID = 16
    }
    /// <summary>
    /// All 32 bits are used, from OOF_PUBLIC at bit 0 to OOF_CHANGED at bit 31, and 0x80000000 is
    /// beyond int's range, which is why the base type is uint.
    /// </summary>
    [Flags]
    enum CallFlags : uint
    {
        OOF_PUBLIC = 1,
        OOF_CTOR = 2,
        OOF_METHOD = 4,
        OOF_SETTER = 8,
        OOF_GETTER = 0x10,
        OOF_INSTANCE = 0x20,
        OOF_SHARED = 0x40,
        OOF_PROTECTED = 0x80,
        OOF_WEBMETHOD = 0x100,
        OOF_CCTOR = 0x200,
        OOF_FINAL = 0x400,
        OOF_INDEXER = 0x800,
        OOF_OVERRIDE = 0x1000,
        OOF_PRIVATE = 0x2000,
        OOF_READONLY = 0x4000,
        OOF_VIRTUAL = 0x8000,
        OOF_OPERATOR = 0x10000,
        OOF_DTOR = 0x20000,
        OOF_VALIDATOR = 0x40000,
        OOF_TRIGGER = 0x80000,
        OOF_SHAPER = 0x100000,
        OOF_INTERFACEFN = 0x200000,
        OOF_INITTER = 0x400000,
        OOF_INTERFACEPROP = 0x800000,
        OOF_P_KEYED = 0x1000000,
        OOF_P_NUMBERED = 0x2000000,
        OOF_P_SIMPLE = 0x4000000,
        OOF_P_DEFAULT = 0x8000000,
        OOF_IMPLICIT_REF = 0x10000000,
        OOF_P_DEPENDENCY = 0x20000000,
        OOF_COERCER = 0x40000000,
        OOF_CHANGED = 0x80000000
    }
    /// <summary>
    /// ENGINE_F_NONE is zero, so HasFlag reports it present in any value; bits 22 and 23 (0x400000
    /// and 0x800000) are unassigned between ENGINE_F_SIGN_DELAY and ENGINE_F_DELETEONUNLOAD.
    /// </summary>
    [Flags]
    enum EngineFlags : uint
    {
        ENGINE_F_NONE = 0,
        ENGINE_F_NOMESSAGES = 1,
        ENGINE_F_CONSOLE = 2,
        ENGINE_F_USEDOTNET = 4,
        ENGINE_F_RUNTIME = 8,
        ENGINE_F_XPLOOK = 16,
        ENGINE_F_EXTERNAL_WS = 32,
        ENGINE_F_DESCALC = 64,
        ENGINE_F_DISABLE_IO = 128,
        ENGINE_F_LOAD_DWS_FROM_MEMORY = 256,
        ENGINE_F_LOAD_SCRIPT_FROM_MEMORY = 512,
        ENGINE_F_LOAD_DWS = 1024,
        ENGINE_F_LOAD_SCRIPT = 2048,
        ENGINE_F_EMBEDDED = 4096,
        ENGINE_F_AUTOOFF = 8192,
        ENGINE_F_ALLOWOFF = 0x4000,
        ENGINE_F_IN_DOTNET = 32768,
        ENGINE_F_DYALOGEXE = 65536,
        ENGINE_F_CHECKSTACK = 131072,
        ENGINE_F_NO_ENVIRONMENT = 262144,
        ENGINE_F_MULTIHOST = 524288,
        ENGINE_F_SIGN_ASSEMBLY = 1048576,
        ENGINE_F_SIGN_DELAY = 2097152,
        ENGINE_F_DELETEONUNLOAD = 16777216,
        ENGINE_F_SINGLETHREADED = 33554432,
        ENGINE_F_UNLOADWHENEMPTY = 67108864
    }
    [Flags]
    enum GCHANDLE_FLAGS : uint
    {
        /// <summary>
        /// GCHANDLE_NORMAL is zero, meaning no other flag is set, and HasFlag on it is true for
        /// every value.
        /// </summary>
        GCHANDLE_NORMAL = 0,
        GCHANDLE_NO_SYNC = 1,
        GCHANDLE_WEAK = 2,
        GCHANDLE_FREED = 4,
        GCHANDLE_VALUETYPE = 8,
        GCHANDLE_SAVED = 16
    }
    /// <summary>
    /// These values are not single bits: ISOLATION_LOCAL (3) equals ISOLATION_APPLICATION |
    /// ISOLATION_ASSEMBLY, so a bitwise test for ISOLATION_ASSEMBLY is also true for
    /// ISOLATION_LOCAL, and 100 and 101 share bits too; ISOLATION_PROCESS is zero.
    /// </summary>
    [Flags]
    enum ISOLATION : uint
    {
        ISOLATION_PROCESS = 0,
        ISOLATION_APPLICATION = 1,
        ISOLATION_ASSEMBLY = 2,
        ISOLATION_LOCAL = 3,
        ISOLATION_DATA = 100,
        ISOLATION_ASEXE = 101
    }
    [Flags]
    enum InterfaceFnFlags : uint
    {
        DOTNET_INTERFACE_FN_IS_FN = 1,
        DOTNET_INTERFACE_FN_ARGS = 2,
        DOTNET_INTERFACE_FN_RSLT = 4
    }
    [Flags]
    enum TypeFlags : uint
    {
        DOTNET_ISINTERFACE = 1,
        DOTNET_ISSEALED = 2
    }
}
#pragma warning restore 8981
