using System;

using ZALLAFEN.Core.Engine.Enums;

namespace ZALLAFEN.Core.Engine.Utilities
{
    #region ParentProcessUtilities
    /// <summary>
    /// A utility structure to determine a process parent.
    /// </summary>
    public struct ParentProcessUtilities
    {
        // These members must match PROCESS_BASIC_INFORMATION
        internal IntPtr Reserved1;
        /// <summary>
        /// Field order and pointer size must match the native PROCESS_BASIC_INFORMATION layout,
        /// with six pointer-sized fields, 48 bytes on 64-bit.
        /// </summary>
        internal IntPtr PebBaseAddress;
        internal IntPtr Reserved2_0;
        internal IntPtr Reserved2_1;
        internal IntPtr UniqueProcessId;
        /// <summary>
        /// Holds the parent process id.
        /// </summary>
        internal IntPtr InheritedFromUniqueProcessId;
    }
    #endregion
}
