/*
 * Internal bit-flag set: the zero member means no flags, and the others combine by bitwise OR.
 */
using System;

namespace Telsalin.CoreBridge.SyncStructs;
[Flags]
internal enum MethodFlags
{
    SYNC_METHOD_DEFAULT = 0x00000000,
    SYNC_METHOD_SAVE_AS_OBJECT = 0x00000001,
    SYNC_METHOD_FORCE_RESULT = 0x00000002,
    SYNC_METHOD_EXTENSION = 0x00000004,
}
