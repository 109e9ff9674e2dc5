using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DeviceLibrary.Win.Hid
{
    /// <summary>
    /// This class represents an Hwnd to hook into
    /// </summary>
    class WindowWrapper : IHwnd
    {
        #region Fields & Constants

        /// <summary>
        /// Win32 error code returned when RegisterClassW is called for a class name that is already
        /// registered.
        /// </summary>
        private const int ErrorClassAlreadyExists = 1410;

        private bool _disposed;
        private IntPtr _handle;
        private readonly List<Action<IntPtr, uint, IntPtr, IntPtr>> _windowCallbacks;
        /// <summary>
        /// The window procedure registered with the shared window class. It is static so it stays
        /// alive for every window of that class and routes each message to its owning instance.
        /// </summary>
        private static readonly WndProc SharedWndProc = DispatchWndProc;
        private static readonly Dictionary<IntPtr, WindowWrapper> Windows = new Dictionary<IntPtr, WindowWrapper>();

        #endregion

        #region Properties

        /// <summary>
        /// Gets the handle 
        /// </summary>
        IntPtr IHwnd.Handle
        {
            get { return _handle; }
        }

        #endregion
        #region Methods

        ///<summary>
        /// Constructor that registers the window class and creates a message-only window
        /// whose messages are passed to the registered callbacks
        /// </summary>
        public WindowWrapper ()
        {
            _windowCallbacks = new List<Action<IntPtr, uint, IntPtr, IntPtr>>();
            // The window class below uses the shared static procedure, which forwards to this
            // instance once its window handle is known.
            var window = new NativeMethods.WNDCLASS
                {
                    lpszClassName = "MessageWindowName",
                    lpfnWndProc = Marshal.GetFunctionPointerForDelegate(SharedWndProc)
                };
           
            
                // A second instance registering the same class name gets 0 back with
                // ErrorClassAlreadyExists; that case is accepted and the existing class is reused.
                ushort classAtom = NativeMethods.RegisterClassW(ref window);
                int lError = Marshal.GetLastWin32Error();
                if (classAtom == 0 && lError != ErrorClassAlreadyExists) 
                {
                    throw new Exception("Could not register window class");
                }

                // Passing a parent of -3 (HWND_MESSAGE) creates a message-only window, which is
                // never shown and only receives messages.
                _handle = NativeMethods.CreateWindowExW(0, "MessageWindowName",
                                                        string.Empty,
                                                        0, 0, 0, 0, 0,
                                                        new IntPtr(-3),
                                                        IntPtr.Zero,
                                                        IntPtr.Zero,
                                                        IntPtr.Zero);
                if (_handle != IntPtr.Zero)
                {
                    lock (Windows)
                    {
                        Windows[_handle] = this;
                    }
                }
        }

        private static IntPtr DispatchWndProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            WindowWrapper target;
            lock (Windows)
            {
                Windows.TryGetValue(hWnd, out target);
            }
            return target != null
                ? target.CustomWndProc(hWnd, msg, wParam, lParam)
                : NativeMethods.DefWindowProcW(hWnd, msg, wParam, lParam);
        }

        /// <summary>
        /// Called when each windows message is passed to our callback function
        /// </summary>
        /// <param name="hWnd">The hWnd of the window</param>
        /// <param name="msg">THe message that was sent</param>
        /// <param name="wParam">Additional Message params</param>
        /// <param name="lParam">Additional Message params</param>
        /// <returns></returns>
        private IntPtr CustomWndProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            // Every hook is called in the order it was added; the message then always goes on to
            // DefWindowProcW, so a hook cannot swallow it.
            foreach (var callback in _windowCallbacks.ToArray())
            {
                callback(hWnd, msg, wParam, lParam);
            }
            return NativeMethods.DefWindowProcW(hWnd, msg, wParam, lParam);
        }

        /// <summary>
        /// Adds hooks for the callback invokation
        /// </summary>
        /// <param name="command">The action to execute</param>
        void IHwnd.AddHook(Action<IntPtr, uint, IntPtr, IntPtr> command)
        {
            // A callback that is already registered is not added again, so it is never called
            // twice for one message.
            if (!_windowCallbacks.Contains(command))
            {
                _windowCallbacks.Add(command);
            }
        }

        /// <summary>
        /// Removes hook for the callback invokation
        /// </summary>
        /// <param name="command">The action to remove</param>
        void IHwnd.RemoveHook(Action<IntPtr, uint, IntPtr, IntPtr> command)
        {
            if (_windowCallbacks.Contains(command))
            {
                _windowCallbacks.Remove(command);
            }
        }

        /// <summary>
        /// Disposes of IHwnd
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose method
        /// </summary>
        /// <param name="disposing"></param>
        private void Dispose(bool disposing)
        {
            // Repeated Dispose calls do nothing once _disposed is set.
            if(!_disposed)
            {
                if (_handle != IntPtr.Zero)
                {
                    NativeMethods.DestroyWindow(_handle);
                    lock (Windows)
                    {
                        Windows.Remove(_handle);
                    }
                    // Clearing the handle keeps IHwnd.Handle from returning a window that has
                    // already been destroyed.
                    _handle = IntPtr.Zero;
                }
                _disposed = true;
            }
        }

        #endregion

        #region Implementation

        private delegate IntPtr WndProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        #endregion
        #region Classes

        #endregion
    }
}
