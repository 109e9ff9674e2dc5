using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Logger.Core;
using RenviNix.ManagedWlan;

namespace EvviLio.Classes.Controller
{
    /// <summary>
    /// Follows this computer's own Wi-Fi connection. The add-new and setup views leave for the
    /// "no Wi-Fi" view when it drops, and that view goes back when it returns. Watching starts
    /// with the first subscriber; a computer without Wi-Fi raises nothing.
    /// </summary>
    static class WirelessStateController
    {
        public class WirelessFoundEventArgs : EventArgs
        {
            public WirelessFoundEventArgs(bool foundWireless)
            {
                FoundWireless = foundWireless;
            }

            /// <summary>
            /// True when the computer is connected to a Wi-Fi network again, false when it lost it.
            /// </summary>
            public bool FoundWireless { get; private set; }
        }

        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly object _lock = new object();

        private static EventHandler<WirelessFoundEventArgs> _wirelessFound;

        private static SynchronizationContext _caller;

        private static bool _started;

        private static WlanClient _client;

        /// <summary>
        /// The wireless interfaces that are connected now.
        /// </summary>
        private static readonly HashSet<Guid> _connectedInterfaces = new HashSet<Guid>();

        /// <summary>
        /// Raised when the Wi-Fi connection is lost (FoundWireless false) and when it is back
        /// (true), on the thread of the first subscriber (the UI thread), so handlers may change
        /// views.
        /// </summary>
        public static event EventHandler<WirelessFoundEventArgs> WirelessFoundEvent
        {
            add
            {
                lock (_lock)
                {
                    _wirelessFound += value;
                    if (_caller == null)
                    {
                        _caller = SynchronizationContext.Current;
                    }
                    StartWatching();
                }
            }
            remove
            {
                lock (_lock)
                {
                    _wirelessFound -= value;
                }
            }
        }

        /// <summary>
        /// Asks Windows to scan for Wi-Fi networks now, so that speakers offering their own
        /// network, or coming back after joining another, are seen again by the discovery, which
        /// reads the networks when Windows reports the scan complete.
        /// </summary>
        public static void Scan()
        {
            WlanClient client;
            lock (_lock)
            {
                StartWatching();
                client = _client;
            }
            if (client == null)
            {
                return;
            }

            try
            {
                foreach (WlanClient.WlanInterface wlanInterface in client.Interfaces)
                {
                    wlanInterface.Scan();
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
        }

        /// <summary>
        /// Opens the Wi-Fi client once. Without Wi-Fi (or the Native Wifi API) nothing is watched.
        /// </summary>
        private static void StartWatching()
        {
            if (_started)
            {
                return;
            }
            _started = true;

            try
            {
                _client = new WlanClient();
                foreach (WlanClient.WlanInterface wlanInterface in _client.Interfaces)
                {
                    wlanInterface.WlanNotification += OnWlanNotification;
                    if (wlanInterface.InterfaceState == Wlan.WlanInterfaceState.Connected)
                    {
                        _connectedInterfaces.Add(wlanInterface.InterfaceGuid);
                    }
                }
                _log.InfoFormat("StartWatching:: connected {0}", _connectedInterfaces.Count > 0);
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                _client = null;
            }
        }

        /// <summary>
        /// Runs on the Native Wifi callback thread; the connection data is read while the handler
        /// runs, as its pointer is valid only then.
        /// </summary>
        private static void OnWlanNotification(Wlan.WlanNotificationData notifyData)
        {
            var code = (Wlan.WlanNotificationCodeAcm)notifyData.notificationCode;
            bool wasConnected;
            bool connected;
            lock (_lock)
            {
                wasConnected = _connectedInterfaces.Count > 0;
                if (code == Wlan.WlanNotificationCodeAcm.ConnectionComplete)
                {
                    var connection = (Wlan.WlanConnectionNotificationData)Marshal.PtrToStructure(notifyData.dataPtr, typeof(Wlan.WlanConnectionNotificationData));
                    if (connection.wlanReasonCode == Wlan.WlanReasonCode.Success)
                    {
                        _connectedInterfaces.Add(notifyData.interfaceGuid);
                    }
                }
                else if (code == Wlan.WlanNotificationCodeAcm.Disconnected)
                {
                    _connectedInterfaces.Remove(notifyData.interfaceGuid);
                }
                connected = _connectedInterfaces.Count > 0;
            }

            if (connected == wasConnected)
            {
                return;
            }
            _log.InfoFormat("OnWlanNotification:: {0}, connected {1}", code, connected);

            if (_caller != null)
            {
                _caller.Post(state => Raise(connected), null);
            }
            else
            {
                Raise(connected);
            }
        }

        private static void Raise(bool connected)
        {
            EventHandler<WirelessFoundEventArgs> handler = _wirelessFound;
            if (handler != null)
            {
                handler(null, new WirelessFoundEventArgs(connected));
            }
        }
    }
}
