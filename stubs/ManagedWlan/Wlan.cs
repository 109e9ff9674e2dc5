// Stand-in for the managed wrapper over the Native Wifi API (wlanapi.dll) that the speaker layer
// imports as RenviNix.ManagedWlan; no registry serves it. Only the types and members the callers
// use, declared after the Win32 Native Wifi documentation. Windows-only at run time.
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace RenviNix.ManagedWlan
{
    /// <summary>
    /// Native Wifi declarations: the wlanapi.dll entry points and the structures and enumerations
    /// they pass.
    /// </summary>
    public static class Wlan
    {
        /// <summary>dwClientVersion 2: the Windows Vista and later API.</summary>
        internal const uint ClientVersion = 2;

        public enum Dot11BssType
        {
            Infrastructure = 1,
            Independent = 2,
            Any = 3
        }

        public enum WlanInterfaceState
        {
            NotReady = 0,
            Connected = 1,
            AdHocNetworkFormed = 2,
            Disconnecting = 3,
            Disconnected = 4,
            Associating = 5,
            Discovering = 6,
            Authenticating = 7
        }

        public enum WlanConnectionMode
        {
            Profile = 0,
            TemporaryProfile = 1,
            DiscoverySecure = 2,
            DiscoveryUnsecure = 3,
            Auto = 4,
            Invalid = 5
        }

        [Flags]
        public enum WlanConnectionFlags
        {
            HiddenNetwork = 0x1,
            AdhocJoinOnly = 0x2,
            IgnorePrivacyBit = 0x4,
            EapolPassthrough = 0x8
        }

        [Flags]
        public enum WlanGetAvailableNetworkFlags
        {
            IncludeAllAdhocProfiles = 0x1,
            IncludeAllManualHiddenProfiles = 0x2
        }

        /// <summary>No flag: an all-user profile.</summary>
        [Flags]
        public enum WlanProfileFlags
        {
            AllUser = 0,
            GroupPolicy = 1,
            User = 2
        }

        /// <summary>WLAN_REASON_CODE; only success is named, any other value is a failure reason.</summary>
        public enum WlanReasonCode
        {
            Success = 0
        }

        [Flags]
        public enum WlanNotificationSource
        {
            /// <summary>
            /// Win32 also defines a hosted-network source (0x80), which this stub leaves out; All
            /// still equals 0xFFFF, so registering with All would deliver such notifications with a
            /// source that no member here names.
            /// </summary>
            None = 0,
            OneX = 0x4,
            Acm = 0x8,
            Msm = 0x10,
            Security = 0x20,
            Ihv = 0x40,
            All = 0xFFFF
        }

        /// <summary>Codes of notifications whose source is the auto configuration module.</summary>
        public enum WlanNotificationCodeAcm
        {
            /// <summary>
            /// Numbered as in Win32 up to 22; any later code that Windows sends has no name here,
            /// and casting it gives an unnamed value that matches none of these members.
            /// </summary>
            AutoconfEnabled = 1,
            AutoconfDisabled = 2,
            BackgroundScanEnabled = 3,
            BackgroundScanDisabled = 4,
            BssTypeChange = 5,
            PowerSettingChange = 6,
            ScanComplete = 7,
            ScanFail = 8,
            ConnectionStart = 9,
            ConnectionComplete = 10,
            ConnectionAttemptFail = 11,
            FilterListChange = 12,
            InterfaceArrival = 13,
            InterfaceRemoval = 14,
            ProfileChange = 15,
            ProfileNameChange = 16,
            ProfilesExhausted = 17,
            NetworkNotAvailable = 18,
            NetworkAvailable = 19,
            Disconnecting = 20,
            Disconnected = 21,
            AdhocNetworkStateChange = 22
        }

        internal enum WlanIntfOpcode
        {
            /// <summary>
            /// Only these three of Win32's WLAN_INTF_OPCODE values are declared; other opcodes that
            /// Win32 offers, such as radio state, RSSI or statistics, cannot be queried through
            /// this stub.
            /// </summary>
            BssType = 5,
            InterfaceState = 6,
            CurrentConnection = 7
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct Dot11Ssid
        {
            public uint SSIDLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] SSID;
        }

        /// <summary>WLAN_AVAILABLE_NETWORK, one entry of WlanGetAvailableNetworkList.</summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WlanAvailableNetwork
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string profileName;
            public Dot11Ssid dot11Ssid;
            public Dot11BssType dot11BssType;
            public uint numberOfBssids;
            public bool networkConnectable;
            public WlanReasonCode wlanNotConnectableReason;
            public uint numberOfPhyTypes;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public int[] dot11PhyTypes;
            public bool morePhyTypes;
            public uint wlanSignalQuality;
            public bool securityEnabled;
            public int dot11DefaultAuthAlgorithm;
            public int dot11DefaultCipherAlgorithm;
            public uint flags;
            public uint reserved;
        }

        /// <summary>WLAN_BSS_ENTRY, one entry of WlanGetNetworkBssList.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WlanBssEntry
        {
            public Dot11Ssid dot11Ssid;
            public uint phId;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] dot11Bssid;
            public Dot11BssType dot11BssType;
            public int dot11BssPhyType;
            public int rssi;
            public uint linkQuality;
            [MarshalAs(UnmanagedType.U1)]
            public bool inRegDomain;
            public ushort beaconPeriod;
            public ulong timestamp;
            public ulong hostTimestamp;
            public ushort capabilityInformation;
            public uint chCenterFrequency;
            public uint rateSetLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 126)]
            public ushort[] rateSet;
            public uint ieOffset;
            public uint ieSize;
        }

        /// <summary>WLAN_NOTIFICATION_DATA as handed to the notification callback.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WlanNotificationData
        {
            public WlanNotificationSource notificationSource;
            public int notificationCode;
            public Guid interfaceGuid;
            public int dataSize;
            public IntPtr dataPtr;
        }

        /// <summary>
        /// The fixed head of WLAN_CONNECTION_NOTIFICATION_DATA (the profile XML that may follow it
        /// is not read).
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WlanConnectionNotificationData
        {
            public WlanConnectionMode wlanConnectionMode;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string profileName;
            public Dot11Ssid dot11Ssid;
            public Dot11BssType dot11BssType;
            public bool securityEnabled;
            public WlanReasonCode wlanReasonCode;
            public uint flags;
        }

        /// <summary>
        /// The head of WLAN_CONNECTION_ATTRIBUTES: state, mode and profile name (the association and
        /// security attributes after them are not read).
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WlanConnectionAttributes
        {
            public WlanInterfaceState isState;
            public WlanConnectionMode wlanConnectionMode;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string profileName;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct WlanInterfaceInfo
        {
            public Guid interfaceGuid;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string interfaceDescription;
            public WlanInterfaceState isState;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct WlanConnectionParameters
        {
            public WlanConnectionMode wlanConnectionMode;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string profile;
            public IntPtr dot11SsidPtr;
            public IntPtr desiredBssidListPtr;
            public Dot11BssType dot11BssType;
            public WlanConnectionFlags flags;
        }

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        internal delegate void WlanNotificationCallbackDelegate(IntPtr notificationData, IntPtr context);

        [DllImport("wlanapi.dll")]
        internal static extern int WlanOpenHandle(uint clientVersion, IntPtr reserved, out uint negotiatedVersion, out IntPtr clientHandle);

        [DllImport("wlanapi.dll")]
        internal static extern int WlanCloseHandle(IntPtr clientHandle, IntPtr reserved);

        [DllImport("wlanapi.dll")]
        internal static extern int WlanEnumInterfaces(IntPtr clientHandle, IntPtr reserved, out IntPtr interfaceList);

        [DllImport("wlanapi.dll")]
        internal static extern void WlanFreeMemory(IntPtr memory);

        [DllImport("wlanapi.dll")]
        internal static extern int WlanQueryInterface(IntPtr clientHandle, [In] ref Guid interfaceGuid, WlanIntfOpcode opCode, IntPtr reserved, out int dataSize, out IntPtr data, out int opcodeValueType);

        [DllImport("wlanapi.dll")]
        internal static extern int WlanScan(IntPtr clientHandle, [In] ref Guid interfaceGuid, IntPtr dot11Ssid, IntPtr ieData, IntPtr reserved);

        [DllImport("wlanapi.dll")]
        internal static extern int WlanDisconnect(IntPtr clientHandle, [In] ref Guid interfaceGuid, IntPtr reserved);

        [DllImport("wlanapi.dll")]
        internal static extern int WlanGetAvailableNetworkList(IntPtr clientHandle, [In] ref Guid interfaceGuid, WlanGetAvailableNetworkFlags flags, IntPtr reserved, out IntPtr availableNetworkList);

        [DllImport("wlanapi.dll")]
        internal static extern int WlanGetNetworkBssList(IntPtr clientHandle, [In] ref Guid interfaceGuid, [In] ref Dot11Ssid dot11Ssid, Dot11BssType dot11BssType, bool securityEnabled, IntPtr reserved, out IntPtr bssList);

        [DllImport("wlanapi.dll", CharSet = CharSet.Unicode)]
        internal static extern int WlanSetProfile(IntPtr clientHandle, [In] ref Guid interfaceGuid, WlanProfileFlags flags, string profileXml, string allUserProfileSecurity, bool overwrite, IntPtr reserved, out WlanReasonCode reasonCode);

        [DllImport("wlanapi.dll", CharSet = CharSet.Unicode)]
        internal static extern int WlanDeleteProfile(IntPtr clientHandle, [In] ref Guid interfaceGuid, string profileName, IntPtr reserved);

        [DllImport("wlanapi.dll")]
        internal static extern int WlanConnect(IntPtr clientHandle, [In] ref Guid interfaceGuid, [In] ref WlanConnectionParameters connectionParameters, IntPtr reserved);

        [DllImport("wlanapi.dll")]
        internal static extern int WlanRegisterNotification(IntPtr clientHandle, WlanNotificationSource notificationSource, bool ignoreDuplicate, WlanNotificationCallbackDelegate callback, IntPtr context, IntPtr reserved, out WlanNotificationSource previousNotificationSource);

        /// <summary>A non-zero result of a wlanapi call is a Win32 error code.</summary>
        internal static void ThrowIfError(int result)
        {
            if (result != 0)
            {
                throw new Win32Exception(result);
            }
        }
    }
}
