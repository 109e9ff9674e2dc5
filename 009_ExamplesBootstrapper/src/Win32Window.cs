/*
 * Wraps a raw window handle as a Windows Forms IWin32Window; a zero handle stands for no window.
 * CurrentWindow builds a new wrapper of this process's main window on each read.
 */
using System;
using System.Windows.Forms;

namespace Examples.Bootstrapper
{
    public class Win32Window : IWin32Window
    {
        private IntPtr _hwnd;

        public static Win32Window CurrentWindow
        {
            get
            {
                return new Win32Window(System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle);
            }
        }

        public Win32Window(IntPtr handle)
        {
            _hwnd = handle;
        }

        public IntPtr Handle
        {
            get { return _hwnd; }
        }
    }
}
