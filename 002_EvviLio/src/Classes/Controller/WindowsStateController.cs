using System.Reflection;
using Logger.Core;
using Microsoft.Win32;

namespace EvviLio.Classes.Controller
{
    /// <summary>
    /// Keeps Windows from sleeping, signing out or shutting down while firmware is written to a
    /// speaker, since an interrupted write can leave the speaker unusable.
    /// </summary>
    static class WindowsStateController
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly object _lock = new object();

        private static bool _listening;

        /// <summary>
        /// True while a sign-out or shutdown is refused; the firmware views also refuse to close
        /// the window while it is set.
        /// </summary>
        public static bool CancelSignOut { get; private set; }

        /// <summary>
        /// Starts answering Windows' "may the session end?" with cancelSignOut; true refuses
        /// sign-out and shutdown until StopListenForSignout.
        /// </summary>
        public static void ListenForSignout(bool cancelSignOut)
        {
            lock (_lock)
            {
                CancelSignOut = cancelSignOut;
                if (!_listening)
                {
                    SystemEvents.SessionEnding += SessionEnding;
                    _listening = true;
                }
            }
        }

        public static void StopListenForSignout()
        {
            lock (_lock)
            {
                CancelSignOut = false;
                if (_listening)
                {
                    SystemEvents.SessionEnding -= SessionEnding;
                    _listening = false;
                }
            }
        }

        /// <summary>
        /// Keeps the system awake until LetWindowsSleep is called from the same thread.
        /// </summary>
        public static void StopWindowsSleeping()
        {
            if (NativeMethods.SetThreadExecutionState(NativeMethods.ES_CONTINUOUS | NativeMethods.ES_SYSTEM_REQUIRED) == 0)
            {
                _log.Warn("StopWindowsSleeping:: SetThreadExecutionState failed");
            }
        }

        public static void LetWindowsSleep()
        {
            NativeMethods.SetThreadExecutionState(NativeMethods.ES_CONTINUOUS);
        }

        private static void SessionEnding(object sender, SessionEndingEventArgs e)
        {
            _log.InfoFormat("SessionEnding:: {0}, cancelled {1}", e.Reason, CancelSignOut);
            if (CancelSignOut)
            {
                e.Cancel = true;
            }
        }
    }
}
