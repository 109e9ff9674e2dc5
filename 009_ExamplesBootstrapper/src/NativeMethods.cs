using System;
using System.Runtime.InteropServices;

namespace Examples.Bootstrapper
{
    /// <summary>
    /// user32 calls used to lock and unlock the window's title-bar Close button.
    /// </summary>
    internal static class NativeMethods
    {
        [DllImport("user32.dll")]
        internal static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        /// <summary>
        /// Returns the item's previous state, or -1 when the menu has no such item.
        /// </summary>
        [DllImport("user32.dll")]
        internal static extern int EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);
    }
}
