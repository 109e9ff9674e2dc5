using System;
using System.Runtime.InteropServices;

namespace EvviLio
{
    /// <summary>
    /// The Windows calls the program makes itself.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// Keeps the state set until the next call with ES_CONTINUOUS.
        /// </summary>
        internal const uint ES_CONTINUOUS = 0x80000000;

        /// <summary>
        /// Stops the system from sleeping while it is set.
        /// </summary>
        internal const uint ES_SYSTEM_REQUIRED = 0x00000001;

        /// <summary>
        /// Frees a GDI object such as the HBITMAP from Bitmap.GetHbitmap.
        /// </summary>
        [DllImport("gdi32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// True when the process runs with administrator rights.
        /// </summary>
        [DllImport("shell32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool IsUserAnAdmin();

        /// <summary>
        /// Returns the previous state, or 0 when the call failed.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern uint SetThreadExecutionState(uint esFlags);
    }
}
