using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Logger.Core;

namespace EvviLio.Classes.Controller
{
    /// <summary>
    /// Whether the computer runs on its battery or on mains power. A firmware update is not
    /// started on battery, and while polling the controller reports the moment the mains cable is
    /// pulled out or plugged in.
    /// </summary>
    static class PowerStatusController
    {
        private const int PollIntervalMs = 1000;

        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly object _lock = new object();

        private static System.Threading.Timer _pollTimer;

        private static SynchronizationContext _caller;

        private static bool _wasOnBattery;

        /// <summary>
        /// Raised, while polling, when the computer goes from mains power to its battery.
        /// </summary>
        public static event EventHandler DeviceNoLongerPluggedIn;

        /// <summary>
        /// Raised, while polling, when the computer goes from its battery to mains power.
        /// </summary>
        public static event EventHandler DevicePluggedInDetected;

        /// <summary>
        /// True when the computer runs on its battery. A computer without a battery, or one whose
        /// state Windows does not know, counts as plugged in.
        /// </summary>
        public static bool OnBatteryPower
        {
            get { return SystemInformation.PowerStatus.PowerLineStatus == PowerLineStatus.Offline; }
        }

        /// <summary>
        /// Starts checking the power every second. The events are raised on the thread that
        /// started polling (the UI thread), so their handlers may show views and message boxes.
        /// Calling it while polling changes nothing.
        /// </summary>
        public static void BeginPollingForPower()
        {
            lock (_lock)
            {
                if (_pollTimer != null)
                {
                    return;
                }
                _caller = SynchronizationContext.Current;
                _wasOnBattery = OnBatteryPower;
                _pollTimer = new System.Threading.Timer(Poll, null, PollIntervalMs, PollIntervalMs);
                _log.InfoFormat("BeginPollingForPower:: on battery {0}", _wasOnBattery);
            }
        }

        public static void StopPollingForPower()
        {
            lock (_lock)
            {
                if (_pollTimer == null)
                {
                    return;
                }
                _pollTimer.Dispose();
                _pollTimer = null;
                _log.Info("StopPollingForPower");
            }
        }

        private static void Poll(object state)
        {
            bool onBattery;
            SynchronizationContext caller;
            lock (_lock)
            {
                onBattery = OnBatteryPower;
                // A tick that was already queued when polling stopped reports nothing.
                if (_pollTimer == null || onBattery == _wasOnBattery)
                {
                    return;
                }
                _wasOnBattery = onBattery;
                caller = _caller;
                _log.InfoFormat("Poll:: on battery {0}", onBattery);
            }

            if (caller != null)
            {
                caller.Post(s => Raise(onBattery), null);
            }
            else
            {
                Raise(onBattery);
            }
        }

        /// <summary>
        /// The handlers are read when the event is raised, so a view that has gone in the
        /// meantime is not called.
        /// </summary>
        private static void Raise(bool onBattery)
        {
            EventHandler handler = onBattery ? DeviceNoLongerPluggedIn : DevicePluggedInDetected;
            if (handler != null)
            {
                handler(null, EventArgs.Empty);
            }
        }
    }
}
