// Stand-in for the managed wrapper over the Native Wifi API (wlanapi.dll) that the speaker layer
// imports as RenviNix.ManagedWlan; no registry serves it. A client handle, its wireless
// interfaces and the calls the callers make on them. Windows-only at run time.
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;

namespace RenviNix.ManagedWlan
{
    /// <summary>
    /// One open Native Wifi client handle. Notifications of the auto configuration module are
    /// registered for on opening and handed to the interface they are about.
    /// </summary>
    public class WlanClient
    {
        private readonly IntPtr _clientHandle;
        /// <summary>Held for as long as the handle is open, so the callback is not collected.</summary>
        private readonly Wlan.WlanNotificationCallbackDelegate _notificationCallback;
        private readonly Dictionary<Guid, WlanInterface> _interfaces = new Dictionary<Guid, WlanInterface>();

        public WlanClient()
        {
            uint negotiatedVersion;
            Wlan.ThrowIfError(Wlan.WlanOpenHandle(Wlan.ClientVersion, IntPtr.Zero, out negotiatedVersion, out _clientHandle));
            try
            {
                _notificationCallback = OnNotification;
                Wlan.WlanNotificationSource previousSource;
                Wlan.ThrowIfError(Wlan.WlanRegisterNotification(_clientHandle, Wlan.WlanNotificationSource.Acm, false,
                    _notificationCallback, IntPtr.Zero, IntPtr.Zero, out previousSource));
            }
            catch
            {
                Wlan.WlanCloseHandle(_clientHandle, IntPtr.Zero);
                throw;
            }
        }

        ~WlanClient()
        {
            // Closing the handle also ends the notification registration.
            Wlan.WlanCloseHandle(_clientHandle, IntPtr.Zero);
        }

        /// <summary>
        /// The wireless interfaces present now. An interface keeps its object across reads, so
        /// handlers attached to it go on receiving its notifications.
        /// </summary>
        public WlanInterface[] Interfaces
        {
            get
            {
                IntPtr listPtr;
                Wlan.ThrowIfError(Wlan.WlanEnumInterfaces(_clientHandle, IntPtr.Zero, out listPtr));
                try
                {
                    // WLAN_INTERFACE_INFO_LIST: item count, current index, then the entries.
                    int count = Marshal.ReadInt32(listPtr);
                    int entrySize = Marshal.SizeOf(typeof(Wlan.WlanInterfaceInfo));
                    var result = new WlanInterface[count];
                    lock (_interfaces)
                    {
                        for (int i = 0; i < count; i++)
                        {
                            var info = (Wlan.WlanInterfaceInfo)Marshal.PtrToStructure(
                                new IntPtr(listPtr.ToInt64() + 8 + (long)i * entrySize), typeof(Wlan.WlanInterfaceInfo));
                            WlanInterface wlanInterface;
                            if (!_interfaces.TryGetValue(info.interfaceGuid, out wlanInterface))
                            {
                                wlanInterface = new WlanInterface(this, info);
                                _interfaces.Add(info.interfaceGuid, wlanInterface);
                            }
                            result[i] = wlanInterface;
                        }
                    }
                    return result;
                }
                finally
                {
                    Wlan.WlanFreeMemory(listPtr);
                }
            }
        }

        private void OnNotification(IntPtr notificationData, IntPtr context)
        {
            var data = (Wlan.WlanNotificationData)Marshal.PtrToStructure(notificationData, typeof(Wlan.WlanNotificationData));
            WlanInterface wlanInterface;
            lock (_interfaces)
            {
                _interfaces.TryGetValue(data.interfaceGuid, out wlanInterface);
            }
            if (wlanInterface != null)
            {
                wlanInterface.OnNotification(data);
            }
        }

        /// <summary>
        /// A wireless network interface of this PC.
        /// </summary>
        public class WlanInterface
        {
            public delegate void WlanNotificationEventHandler(Wlan.WlanNotificationData notifyData);

            /// <summary>
            /// Raised on the Native Wifi callback thread; the notification's data pointer is valid
            /// only while the handler runs.
            /// </summary>
            public event WlanNotificationEventHandler WlanNotification;

            private readonly WlanClient _client;
            private readonly Wlan.WlanInterfaceInfo _info;
            private readonly object _connectLock = new object();
            private readonly ManualResetEvent _connectFinished = new ManualResetEvent(false);
            private bool _connectSucceeded;

            internal WlanInterface(WlanClient client, Wlan.WlanInterfaceInfo info)
            {
                _client = client;
                _info = info;
            }

            public Guid InterfaceGuid
            {
                get { return _info.interfaceGuid; }
            }

            public string InterfaceDescription
            {
                get { return _info.interfaceDescription; }
            }

            /// <summary>The connection name Windows shows for this adapter (its description if none).</summary>
            public string InterfaceName
            {
                get
                {
                    foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        Guid id;
                        if (Guid.TryParse(networkInterface.Id, out id) && id == InterfaceGuid)
                        {
                            return networkInterface.Name;
                        }
                    }
                    return InterfaceDescription;
                }
            }

            public Wlan.WlanInterfaceState InterfaceState
            {
                get { return (Wlan.WlanInterfaceState)QueryInt(Wlan.WlanIntfOpcode.InterfaceState); }
            }

            public Wlan.Dot11BssType BssType
            {
                get { return (Wlan.Dot11BssType)QueryInt(Wlan.WlanIntfOpcode.BssType); }
            }

            /// <summary>The attributes of the current connection; throws when not connected.</summary>
            public Wlan.WlanConnectionAttributes CurrentConnection
            {
                get
                {
                    IntPtr data = Query(Wlan.WlanIntfOpcode.CurrentConnection);
                    try
                    {
                        return (Wlan.WlanConnectionAttributes)Marshal.PtrToStructure(data, typeof(Wlan.WlanConnectionAttributes));
                    }
                    finally
                    {
                        Wlan.WlanFreeMemory(data);
                    }
                }
            }

            /// <summary>Starts a scan; its end is notified as ScanComplete (or ScanFail).</summary>
            public void Scan()
            {
                Guid guid = InterfaceGuid;
                Wlan.ThrowIfError(Wlan.WlanScan(_client._clientHandle, ref guid, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero));
            }

            public void Disconnect()
            {
                Guid guid = InterfaceGuid;
                Wlan.ThrowIfError(Wlan.WlanDisconnect(_client._clientHandle, ref guid, IntPtr.Zero));
            }

            public Wlan.WlanAvailableNetwork[] GetAvailableNetworkList(Wlan.WlanGetAvailableNetworkFlags flags)
            {
                Guid guid = InterfaceGuid;
                IntPtr listPtr;
                Wlan.ThrowIfError(Wlan.WlanGetAvailableNetworkList(_client._clientHandle, ref guid, flags, IntPtr.Zero, out listPtr));
                try
                {
                    // WLAN_AVAILABLE_NETWORK_LIST: item count, current index, then the entries.
                    return ReadEntries<Wlan.WlanAvailableNetwork>(listPtr, Marshal.ReadInt32(listPtr));
                }
                finally
                {
                    Wlan.WlanFreeMemory(listPtr);
                }
            }

            /// <summary>The access points (BSS entries) that carry the given network.</summary>
            public Wlan.WlanBssEntry[] GetNetworkBssList(Wlan.Dot11Ssid ssid, Wlan.Dot11BssType bssType, bool securityEnabled)
            {
                Guid guid = InterfaceGuid;
                IntPtr listPtr;
                Wlan.ThrowIfError(Wlan.WlanGetNetworkBssList(_client._clientHandle, ref guid, ref ssid, bssType, securityEnabled, IntPtr.Zero, out listPtr));
                try
                {
                    // WLAN_BSS_LIST: total size, item count, then the entries.
                    return ReadEntries<Wlan.WlanBssEntry>(listPtr, Marshal.ReadInt32(listPtr, 4));
                }
                finally
                {
                    Wlan.WlanFreeMemory(listPtr);
                }
            }

            /// <summary>Stores a profile given as profile XML; returns the reason when it is refused.</summary>
            public Wlan.WlanReasonCode SetProfile(Wlan.WlanProfileFlags flags, string profileXml, bool overwrite)
            {
                Guid guid = InterfaceGuid;
                Wlan.WlanReasonCode reasonCode;
                Wlan.ThrowIfError(Wlan.WlanSetProfile(_client._clientHandle, ref guid, flags, profileXml, null, overwrite, IntPtr.Zero, out reasonCode));
                return reasonCode;
            }

            public void DeleteProfile(string profileName)
            {
                Guid guid = InterfaceGuid;
                Wlan.ThrowIfError(Wlan.WlanDeleteProfile(_client._clientHandle, ref guid, profileName, IntPtr.Zero));
            }

            /// <summary>
            /// Connects with a stored profile and waits up to connectTimeout ms for the outcome.
            /// </summary>
            public bool ConnectSynchronously(Wlan.WlanConnectionMode connectionMode, Wlan.Dot11BssType bssType, string profile, int connectTimeout)
            {
                var parameters = new Wlan.WlanConnectionParameters
                {
                    wlanConnectionMode = connectionMode,
                    profile = profile,
                    dot11BssType = bssType
                };
                return ConnectAndWait(parameters, connectTimeout);
            }

            /// <summary>
            /// Connects to the network with the given SSID (no profile, e.g. discovery mode) and
            /// waits up to connectTimeout ms for the outcome.
            /// </summary>
            public bool ConnectSynchronously(Wlan.WlanConnectionMode connectionMode, Wlan.Dot11BssType bssType, Wlan.Dot11Ssid ssid, Wlan.WlanConnectionFlags flags, int connectTimeout)
            {
                IntPtr ssidPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Wlan.Dot11Ssid)));
                try
                {
                    Marshal.StructureToPtr(ssid, ssidPtr, false);
                    var parameters = new Wlan.WlanConnectionParameters
                    {
                        wlanConnectionMode = connectionMode,
                        dot11SsidPtr = ssidPtr,
                        dot11BssType = bssType,
                        flags = flags
                    };
                    return ConnectAndWait(parameters, connectTimeout);
                }
                finally
                {
                    Marshal.FreeHGlobal(ssidPtr);
                }
            }

            private bool ConnectAndWait(Wlan.WlanConnectionParameters parameters, int connectTimeout)
            {
                lock (_connectLock)
                {
                    _connectSucceeded = false;
                    _connectFinished.Reset();
                    Guid guid = InterfaceGuid;
                    Wlan.ThrowIfError(Wlan.WlanConnect(_client._clientHandle, ref guid, ref parameters, IntPtr.Zero));
                    return _connectFinished.WaitOne(connectTimeout) && _connectSucceeded;
                }
            }

            internal void OnNotification(Wlan.WlanNotificationData data)
            {
                var code = (Wlan.WlanNotificationCodeAcm)data.notificationCode;
                if (code == Wlan.WlanNotificationCodeAcm.ConnectionComplete)
                {
                    var connection = (Wlan.WlanConnectionNotificationData)Marshal.PtrToStructure(
                        data.dataPtr, typeof(Wlan.WlanConnectionNotificationData));
                    _connectSucceeded = connection.wlanReasonCode == Wlan.WlanReasonCode.Success;
                    _connectFinished.Set();
                }
                else if (code == Wlan.WlanNotificationCodeAcm.ConnectionAttemptFail)
                {
                    _connectSucceeded = false;
                    _connectFinished.Set();
                }

                WlanNotificationEventHandler handler = WlanNotification;
                if (handler != null)
                {
                    handler(data);
                }
            }

            private int QueryInt(Wlan.WlanIntfOpcode opcode)
            {
                IntPtr data = Query(opcode);
                try
                {
                    return Marshal.ReadInt32(data);
                }
                finally
                {
                    Wlan.WlanFreeMemory(data);
                }
            }

            /// <summary>The caller frees the returned memory with WlanFreeMemory.</summary>
            private IntPtr Query(Wlan.WlanIntfOpcode opcode)
            {
                Guid guid = InterfaceGuid;
                int dataSize;
                IntPtr data;
                int valueType;
                Wlan.ThrowIfError(Wlan.WlanQueryInterface(_client._clientHandle, ref guid, opcode, IntPtr.Zero, out dataSize, out data, out valueType));
                return data;
            }

            /// <summary>Reads count entries that follow an 8-byte list header.</summary>
            private static T[] ReadEntries<T>(IntPtr listPtr, int count)
            {
                int entrySize = Marshal.SizeOf(typeof(T));
                var entries = new T[count];
                for (int i = 0; i < count; i++)
                {
                    entries[i] = (T)Marshal.PtrToStructure(new IntPtr(listPtr.ToInt64() + 8 + (long)i * entrySize), typeof(T));
                }
                return entries;
            }
        }
    }
}
