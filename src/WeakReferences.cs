using System;

namespace Telsalin.CoreBridge
{
    /// <summary>
    /// Holds two workspace handles that are released together.
    /// </summary>
    public class WeakReferences
    {
        internal nint space;
        internal nint classdef;

        public WeakReferences(nint space_, nint classdef_)
        {
            // these really aren't objects, but they are special handles provided by the workspace

            space = space_;
            classdef = classdef_;

        }

        /// <summary>
        /// Frees both handles in one call, in the order space then classdef.
        /// </summary>
        internal void Destroy(nint sdyalog)
        {
            nint[] array = new nint[2]; array[0] = space; array[1] = classdef;

            Workspace.SyncFreeWeakReferences(sdyalog, array, 2);
        }
    }
}
