/*
 * Calls Dispose on objects held behind GCHANDLE blocks without releasing the blocks, so a disposed
 * object stays reachable until GCHANDLE.Destroy.
 */
using System;

namespace Telsalin.CoreBridge
{
    internal static class GCHandles
    {
        internal static void DisposeHandle(IntPtr handle)
        {
            object o = GCHANDLE.Object(handle);
            if (o != null)
            {
                IDisposable disposable = o as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
            }
        }

        public static int CallDispose(Workspace workspace, nint handles, int n)
        {
            for (int i = 0; i < n; i++)
            {
                // Handles are read as a packed array of n pointers; null targets and
                // non-disposable objects are skipped.
                nint handle = handles.ReadIntPtr(i);
                GCHandles.DisposeHandle(handle);
            }
            return 0;
        }


    }
}
