/*
 * Defines a 32-bit flag set in which each member occupies a single distinct bit, so values combine
 * with bitwise OR and are tested with AND or HasFlag.
 */
using System;

namespace Telsalin.CoreBridge.ExportStructs;

/// <summary>
/// The uint base lets the top member, 0x80000000, be declared without the unchecked cast an int
/// base would require.
/// </summary>
[Flags]
enum CALLFLAGS : uint
{
    OOF_PUBLIC        = 0x00000001,
    OOF_CTOR          = 0x00000002,
    OOF_METHOD        = 0x00000004,
    OOF_SETTER        = 0x00000008,
    OOF_GETTER        = 0x00000010,
    OOF_INSTANCE      = 0x00000020,
    OOF_SHARED        = 0x00000040,
    OOF_PROTECTED     = 0x00000080,
    OOF_WEBMETHOD     = 0x00000100,
    OOF_CCTOR         = 0x00000200,
    OOF_FINAL         = 0x00000400,
    OOF_INDEXER       = 0x00000800,
    OOF_OVERRIDE      = 0x00001000,
    OOF_PRIVATE       = 0x00002000,
    OOF_READONLY      = 0x00004000,
    OOF_VIRTUAL       = 0x00008000,
    OOF_OPERATOR      = 0x00010000,
    OOF_DTOR          = 0x00020000,
    OOF_VALIDATOR     = 0x00040000,
    OOF_TRIGGER       = 0x00080000,
    OOF_SHAPER        = 0x00100000,
    OOF_INTERFACEFN   = 0x00200000,
    OOF_INITTER       = 0x00400000,
    OOF_INTERFACEPROP = 0x00800000,
    OOF_P_KEYED       = 0x01000000,
    OOF_P_NUMBERED    = 0x02000000,
    OOF_P_SIMPLE      = 0x04000000,
    OOF_P_DEFAULT     = 0x08000000,
    OOF_IMPLICIT_REF  = 0x10000000,
    OOF_P_DEPENDENCY  = 0x20000000,
    OOF_COERCER       = 0x40000000,
    /// <summary>
    /// This member takes the last of all 32 bits, so another single-bit member would need a wider
    /// base type.
    /// </summary>
    OOF_CHANGED       = 0x80000000
}
