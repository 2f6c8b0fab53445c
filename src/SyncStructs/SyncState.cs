/*
 * Declares the numeric codes of a sync exchange: SyncError's negative error codes, and SyncState's
 * states, many of which come in request and reply pairs. Both enums carry [Flags] but hold
 * sequential or negative numbers, so their members read as distinct values rather than combinable
 * bits.
 */
using System;

namespace Telsalin.CoreBridge.SyncStructs
{
    /// <summary>
    /// The codes run from -1 down to -6, and in two's complement -1 has every bit set, so it
    /// contains the bits of every other code here.
    /// </summary>
    [Flags]
    enum SyncError
    {
        SYNC_ERROR_METHODNOTFOUND = -1,
        SYNC_ERROR_OBJECTNOTFOUND = -2,
        SYNC_ERROR_DATABOUND_GONE = -3,
        SYNC_ERROR_DATABOUND_NO_CONV = -4,
        SYNC_ERROR_DATABOUND_NO_NAME = -5,
        SYNC_ERROR_GENERIC = -6
    }

    /// <summary>
    /// From SYNC_FINISHED on, values are implicit, each one more than the last: SYNC_FINISHED is 4,
    /// SYNC_DO_GETFIELD is 13 and SYNC_DONE_GETFIELD is 14. Where a SYNC_DO_ member is followed by
    /// its SYNC_DONE_ partner, the partner's value is one higher.
    /// </summary>
    [Flags]
    enum SyncState : uint
    {
        SYNC_NEW = 0,
        SYNC_RUNMETHOD = 1,
        SYNC_RUNNINGMETHOD = 2,
        /// <summary>
        /// SYNC_DONE_RUNMETHOD (3) has the bits of both SYNC_RUNMETHOD (1) and SYNC_RUNNINGMETHOD
        /// (2), so under [Flags] a bitwise test for either of those also matches it.
        /// </summary>
        SYNC_DONE_RUNMETHOD = 3,
        SYNC_FINISHED,
        SYNC_DO_GETINSTANCE,
        SYNC_DONE_GETINSTANCE,
        SYNC_DO_GETTEMPLATE,
        SYNC_DONE_GETTEMPLATE,
        SYNC_DO_STARTUPAPL,
        SYNC_DONE_STARTAPL,
        SYNC_DO_GETSTACK,
        SYNC_DONE_GETSTACK,
        SYNC_DO_GETFIELD,
        SYNC_DONE_GETFIELD,
        SYNC_DO_SETFIELD,
        SYNC_DONE_SETFIELD,
        SYNC_DO_GETPROP,
        SYNC_DONE_GETPROP,
        SYNC_DO_SETPROP,
        SYNC_DONE_SETPROP,
        SYNC_DO_CALLMETHOD,
        SYNC_DONE_CALLMETHOD,
        SYNC_DO_CREATEINSTANCE,
        SYNC_DONE_CREATEINSTANCE,
        SYNC_DO_TOSTRING,
        SYNC_DONE_TOSTRING,
        SYNC_DO_DISPOSE,
        SYNC_DONE_DISPOSE,
        SYNC_ERROR,
        SYNC_NORMAL,
        SYNC_THREAD_ABORTED,
        SYNC_REMOVE,
        SYNC_DO_UNLOADDOMAIN,
        SYNC_DONE_UNLOADDOMAIN,
        SYNC_DO_ASYNCGETPROP,
        SYNC_DONE_ASYNCGETPROP,
        SYNC_DO_ASYNCSETPROP,
        SYNC_DONE_ASYNCSETPROP,
        SYNC_DO_RAISEEVENT,
        SYNC_DONE_RAISEEVENT,
        SYNC_DO_ACCESSTRIGGER,
        SYNC_DONE_ACCESSTRIGGER,
        SYNC_DO_EXITPROCESS,
        SYNC_DONE_EXITPROCESS,
        SYNC_DO_OLEOP,
        SYNC_DONE_OLEOP,
        SYNC_DO_CALLBASECONSTRUCTOR,
        SYNC_DONE_CALLBASECONSTRUCTOR,
        SYNC_DO_ENUMERATORCREATE,
        SYNC_DONE_ENUMERATORCREATE,
        SYNC_DO_ENUMERATORGETALL,
        SYNC_DONE_ENUMERATORGETALL,
        /// <summary>
        /// SYNC_DONE_GOTMETHOD (53) stands alone, with no SYNC_DO_ partner before it.
        /// </summary>
        SYNC_DONE_GOTMETHOD,
        SYNC_DO_OBJECTTOPOCK,
        SYNC_DONE_OBJECTTOPOCK,
        SYNC_DO_GETDESC,
        SYNC_DONE_GETDESC,
        SYNC_DO_GETMEMBERS,
        SYNC_DONE_GETMEMBERS,
        SYNC_DO_ISMEMBER,
        SYNC_DONE_ISMEMBER,
        /// <summary>
        /// SYNC_ADDTHREAD (62) is a single state with no DONE partner.
        /// </summary>
        SYNC_ADDTHREAD,
        SYNC_DO_ISTYPE,
        SYNC_DONE_ISTYPE,
        SYNC_DO_GETCONSTRUCTORS,
        SYNC_DONE_GETCONSTRUCTORS,
        SYNC_DO_FINDMETHODMATCH,
        SYNC_DONE_FINDMETHODMATCH,
        SYNC_DO_DATABIND,
        SYNC_DONE_DATABIND,
        SYNC_DO_ENDTHREAD,
        SYNC_DONE_ENDTHREAD,
        SYNC_DO_FREEWEAKREFERENCES,
        SYNC_DONE_FREEWEAKREFERENCES,
        /// <summary>
        /// This implicit run ends at 75, and the explicit values resume at 78; a member
        /// added above must move these numbers or collide with them.
        /// </summary>
        SYNC_DONE_SYNC_0,
        /// <summary>
        /// With the implicit run ending at 75, the values 76 and 77 are not used by any member.
        /// </summary>
        SYNC_DO_DATABINDNOTIFY = 78,
        SYNC_DONE_DATABINDNOTIFY = 79,
        SYNC_DO_DWACALL = 80,
        SYNC_DONE_DWACALL = 81,
        /// <summary>
        /// SYNC_DO_DESTROY_INSTANCE (82) has no matching DONE member, and the next value, 83,
        /// starts a separate FREE_THIS_LIBRARY pair.
        /// </summary>
        SYNC_DO_DESTROY_INSTANCE = 82,
        SYNC_FREE_THIS_LIBRARY = 83,
        SYNC_DONE_FREE_THIS_LIBRARY = 84,
        /// <summary>
        /// SYNC_HAD_SYSERROR is the highest value, 85, so a member added after it without an
        /// explicit number would take 86.
        /// </summary>
        SYNC_HAD_SYSERROR = 85,
    }
}
