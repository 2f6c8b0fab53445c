/*
 * Reads a name-list pocket laid out as pointer-sized slots: slot 3 links to another pocket, slot 4
 * holds the count, pocket pointers start at slot 5, and values follow after count pocket slots.
 */
using System;

namespace Telsalin.CoreBridge
{
    // LNS
    internal class LNS : LOCALP
    {
        static int LINK_OFFSET = 3;
        static int PCOUNT_OFFSET = 4;
        static int POCKET_OFFSET = 5;

        internal LNS(Workspace workspace, IntPtr lp) : base(workspace, lp)
        { }
        internal LNS(POCKET p) : base(p)
        { }
        internal LNS() : base(null, IntPtr.Zero)
        { }
        internal static LNS FromPocket(POCKET p)
        {
            if (p == null) return null;
            return new LNS(p);
        }
        public Int32 PCOUNT
        {   // Length
            get { return (Int32)(p.ptr_.ReadIntPtr(PCOUNT_OFFSET)); }
        }
        public IntPtr ValueAt(Int32 index)
        {
            // Must be a simple pocket (not an array pocket) - can be a pocket of anything
            return p.ptr_.ReadIntPtr(POCKET_OFFSET + PCOUNT + index);
        }
        public POCKET PocketAt(Int32 index)
        {
            // POCKET item of name list
            var ptr = p.ptr_.ReadIntPtr(POCKET_OFFSET + index);
            // A zero slot yields null rather than a wrapper around a zero pointer.
            if (!ptr.NonZero()) return null;
            return new POCKET(workspace, ptr);
        }
        internal POCKET Link()
        {
            var ptr = p.ptr_.ReadIntPtr(LNS.LINK_OFFSET);
            if (!ptr.NonZero()) return null;
            return new POCKET(workspace, ptr);
        }
    }
}
