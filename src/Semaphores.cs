using System.Threading;
using System.Diagnostics.CodeAnalysis;

namespace Telsalin.CoreBridge
{
    internal class Semaphores {
        // We can leave out coverage until we have unit tests with multiple threads
        [ExcludeFromCodeCoverage]
        [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Matches APL")]
        internal static int ReleaseSemaphore(Workspace workspace, nint handle)
        {
            // A handle that resolves to no semaphore releases nothing and returns 0.
            var sem = (Semaphore) GCHANDLE.Object(handle);
            if (sem==null) return 0;
            // Returns the count the semaphore had before this release.
            return sem.Release();
        }
    }
}
