namespace EvviLio.Classes.Model
{
    /// <summary>
    /// One security type of a Wi-Fi network. Code is what is sent and logged ("None", "WEP",
    /// "WPA AES", "WPA2 AES", "WPA TKIP", "WPA2 TKIP"; "UNKNOWN" for a secured network whose type
    /// the speaker does not report), DisplayName is what the lists show.
    /// </summary>
    public class NetworkSecurityTypeModel
    {
        public string Code { get; set; }

        public string DisplayName { get; set; }

        /// <summary>
        /// True when the network needs a password.
        /// </summary>
        public bool IsSecured { get; set; }

        public NetworkSecurityTypeModel Clone()
        {
            return new NetworkSecurityTypeModel { Code = Code, DisplayName = DisplayName, IsSecured = IsSecured };
        }
    }
}
