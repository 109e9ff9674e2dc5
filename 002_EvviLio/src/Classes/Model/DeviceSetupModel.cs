namespace EvviLio.Classes.Model
{
    /// <summary>
    /// What the setup page sends to the speaker: its new name and the network it is to join.
    /// </summary>
    public class DeviceSetupModel
    {
        public string DeviceName { get; set; }

        public NetworkDetailsModel Network { get; set; }

        /// <summary>
        /// True once a name is entered and a network is chosen whose details are complete.
        /// </summary>
        public bool IsValid
        {
            get { return !string.IsNullOrWhiteSpace(DeviceName) && Network != null && Network.IsValid; }
        }
    }
}
