using System;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using EvviLio.Resources;

namespace EvviLio.Classes.Model
{
    /// <summary>
    /// A Wi-Fi network the speaker can join, with the password and the addressing to use there.
    /// Scanned networks come from CreateNetwork; the setup page also builds them by hand for a
    /// network that is not listed. Two models are equal when their full names are, so a network
    /// that shows up again in the next scan matches the entry already listed, whatever was typed
    /// into that entry since.
    /// </summary>
    public class NetworkDetailsModel
    {
        const string NameMissingMessage = "Please choose a network, or enter the name and security of one that is not listed.";
        const string WepKeyMessage = "A WEP key has 5 to 26 characters.";
        const string WpaPasswordMessage = "A WPA or WPA2 password has 8 to 63 characters, or 64 hexadecimal digits.";
        const string PasswordMessage = "The network password has 5 to 64 characters.";
        const string AddressMissingMessage = "Please enter the IP address, the subnet mask and the router address.";
        const string SubnetMaskMessage = "The subnet mask is not valid.";
        const string RouterMessage = "The router must be another address on the same subnet as the IP address.";

        /// <summary>
        /// Kept as a number (the value of System.Windows.Visibility, 0 = Visible) so that the model
        /// can be used without loading the WPF assemblies until ArrowVisibility itself is read.
        /// </summary>
        int _arrowVisibility;

        public NetworkDetailsModel()
        {
            SecurityType = new NetworkSecurityTypeModel { Code = "None", DisplayName = MainResource.SET_015_03, IsSecured = false };
        }

        /// <summary>
        /// The name shown in the list, e.g. "Home".
        /// </summary>
        public string NetworkDisplayName { get; set; }

        /// <summary>
        /// The network as the speaker names it, with its security in brackets, e.g.
        /// "Home(WPA2PSK AES)"; this is the form sent back to the speaker.
        /// </summary>
        public string NetworkFullName { get; set; }

        /// <summary>
        /// True for a network entered by hand because it is not in the scan (a hidden network).
        /// </summary>
        public bool OtherNetworkCreated { get; set; }

        public NetworkSecurityTypeModel SecurityType { get; set; }

        public string Password { get; set; }

        public bool IsStaticIP { get; set; }

        public IPAddress IPAddress { get; set; }

        public IPAddress SubnetMask { get; set; }

        public IPAddress Router { get; set; }

        /// <summary>
        /// Whether the list row shows the arrow to the advanced settings.
        /// </summary>
        public Visibility ArrowVisibility
        {
            get { return (Visibility)_arrowVisibility; }
            set { _arrowVisibility = (int)value; }
        }

        /// <summary>
        /// True when the details can be sent: a name with its security, a password that fits the
        /// security type, and for a static address all three addresses on one subnet.
        /// </summary>
        public bool IsValid
        {
            get { return GetErrorMessage().Length == 0; }
        }

        /// <summary>
        /// The reason the details are not valid, or an empty string when they are.
        /// </summary>
        public string GetErrorMessage()
        {
            // The speaker needs the security in brackets after the name, which the "other
            // network" row of the list does not have.
            if (string.IsNullOrWhiteSpace(NetworkDisplayName) || NetworkFullName == null || NetworkFullName.LastIndexOf('(') < 1)
            {
                return NameMissingMessage;
            }

            if (SecurityType.IsSecured)
            {
                int length = (Password ?? string.Empty).Length;
                switch (SecurityType.Code)
                {
                    case "WEP":
                        if (length < 5 || length > 26)
                        {
                            return WepKeyMessage;
                        }
                        break;
                    case "WPA AES":
                    case "WPA2 AES":
                    case "WPA TKIP":
                    case "WPA2 TKIP":
                        // 64 characters are taken only as the hexadecimal form of the key.
                        if (length < 8 || length > 64 || (length == 64 && !IsHex(Password)))
                        {
                            return WpaPasswordMessage;
                        }
                        break;
                    default:
                        // The type is not known, so anything from the shortest WEP key to the
                        // longest WPA key is let through.
                        if (length < 5 || length > 64)
                        {
                            return PasswordMessage;
                        }
                        break;
                }
            }

            if (IsStaticIP)
            {
                if (!IsIPv4(IPAddress) || !IsIPv4(SubnetMask) || !IsIPv4(Router))
                {
                    return AddressMissingMessage;
                }

                uint mask = ToNumber(SubnetMask);
                // A mask is a run of ones followed by zeros; at least one address must be left
                // besides the router.
                if (mask == 0 || mask == uint.MaxValue || (~mask & (~mask + 1)) != 0)
                {
                    return SubnetMaskMessage;
                }

                if ((ToNumber(IPAddress) & mask) != (ToNumber(Router) & mask) || this.IPAddress.Equals(Router))
                {
                    return RouterMessage;
                }
            }

            return string.Empty;
        }

        public NetworkDetailsModel Clone()
        {
            return new NetworkDetailsModel
            {
                NetworkDisplayName = NetworkDisplayName,
                NetworkFullName = NetworkFullName,
                OtherNetworkCreated = OtherNetworkCreated,
                SecurityType = SecurityType.Clone(),
                Password = Password,
                IsStaticIP = IsStaticIP,
                IPAddress = IPAddress,
                SubnetMask = SubnetMask,
                Router = Router,
                _arrowVisibility = _arrowVisibility
            };
        }

        public override bool Equals(object obj)
        {
            NetworkDetailsModel other = obj as NetworkDetailsModel;
            return other != null && string.Equals(NetworkFullName, other.NetworkFullName, StringComparison.Ordinal);
        }

        public override int GetHashCode()
        {
            return NetworkFullName == null ? 0 : NetworkFullName.GetHashCode();
        }

        /// <summary>
        /// Builds the model for one entry of the speaker's scan: the network name followed by its
        /// security in brackets, e.g. "Home(WPA2PSK AES)", "Cafe(NONE)", "Office(WEP)", or
        /// "Home(UNKNOWN)" from speakers that only say whether a network is secured. The name runs
        /// to the last '(' so that it may hold brackets itself.
        /// </summary>
        public static NetworkDetailsModel CreateNetwork(string scanEntry)
        {
            int bracket = scanEntry.LastIndexOf('(');
            string security = bracket < 0 ? string.Empty : scanEntry.Substring(bracket + 1).TrimEnd(')').Trim().ToUpperInvariant();

            return new NetworkDetailsModel
            {
                NetworkFullName = scanEntry,
                NetworkDisplayName = bracket < 0 ? scanEntry : scanEntry.Substring(0, bracket),
                SecurityType = CreateSecurityType(security)
            };
        }

        /// <summary>
        /// Maps the speaker's security text, authentication then cipher ("WPA2PSK AES",
        /// "WPAPSK TKIP", "WPA2PSK TKIPAES", "WEP", "NONE", "OPEN"), to the types the setup page
        /// offers. A mixed TKIP and AES network is joined with AES.
        /// </summary>
        static NetworkSecurityTypeModel CreateSecurityType(string security)
        {
            string[] parts = security.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string authentication = parts.Length > 0 ? parts[0] : string.Empty;
            string cipher = parts.Length > 1 ? parts[parts.Length - 1] : authentication;
            bool tkipOnly = cipher.Contains("TKIP") && !cipher.Contains("AES");

            if (authentication.Contains("WPA2"))
            {
                return tkipOnly ? SecurityTypeFor("WPA2 TKIP", MainResource.SET_015_06) : SecurityTypeFor("WPA2 AES", MainResource.SET_015_05);
            }
            if (authentication.Contains("WPA"))
            {
                return tkipOnly ? SecurityTypeFor("WPA TKIP", MainResource.SET_015_08) : SecurityTypeFor("WPA AES", MainResource.SET_015_07);
            }
            if (authentication.Contains("WEP") || cipher.Contains("WEP") || authentication == "SHARED")
            {
                return SecurityTypeFor("WEP", MainResource.SET_015_04);
            }
            if (authentication == "NONE" || authentication == "OPEN")
            {
                return new NetworkSecurityTypeModel { Code = "None", DisplayName = MainResource.SET_015_03, IsSecured = false };
            }
            // Secured, but the speaker does not say how.
            return SecurityTypeFor("UNKNOWN", string.Empty);
        }

        static NetworkSecurityTypeModel SecurityTypeFor(string code, string displayName)
        {
            return new NetworkSecurityTypeModel { Code = code, DisplayName = displayName, IsSecured = true };
        }

        static bool IsHex(string text)
        {
            foreach (char c in text)
            {
                if (!Uri.IsHexDigit(c))
                {
                    return false;
                }
            }
            return true;
        }

        static bool IsIPv4(IPAddress address)
        {
            return address != null && address.AddressFamily == AddressFamily.InterNetwork;
        }

        static uint ToNumber(IPAddress address)
        {
            byte[] bytes = address.GetAddressBytes();
            return (uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]);
        }
    }
}
