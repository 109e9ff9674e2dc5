/*
 * Mutable description of a network and the settings used to join it, produced by
 * ISetupDeviceInterface scans and passed back to its joins.
 */
using DeviceLibrary.Core.DeviceInterfaces;

namespace DeviceLibrary.Core.Models
{
    public class NetworkModel
    {
        public string Identifier;

        public string Ssid;
        public string Privacy;
        public string Password;
        public string WpsCapability;

        public WlanAuthorizationType WlanAuthorization;
        public WlanEncryptionType WlanEncryption;

        public bool DhcpEnabled;
        public string IpAddress;
        public string SubnetMask;
        public string Gateway;
        public string DnsPrimary;
        public string DnsSecondary;

        public ConnectionType ConnectionType;

        /// <summary>
        /// Sets all three enums to Unknown explicitly, because their zero defaults would otherwise
        /// read as Open, None and Wireless.
        /// </summary>
        public NetworkModel()
        {
            WlanAuthorization = WlanAuthorizationType.Unknown;
            WlanEncryption = WlanEncryptionType.Unknown;
            ConnectionType = ConnectionType.Unknown;

            // DHCP starts on, while the static address, mask, gateway and DNS fields stay null
            // until set.
            DhcpEnabled = true;
        }
    }
}
