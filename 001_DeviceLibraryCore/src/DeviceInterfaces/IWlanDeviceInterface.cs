/*
 * Wireless link status of a device: connected SSID, signal strength and security settings; because
 * Unknown is -1, a default zero reads as Open or None rather than Unknown.
 */
namespace DeviceLibrary.Core.DeviceInterfaces
{
    //WlanAuthorizationType.Unknown == -1
    //WlanEncryptionType.Unknown == -1
    public enum WlanAuthorizationType {Unknown = -1, Open, Wep, Wpa, Wpa2}
    public enum WlanEncryptionType {Unknown = -1, None, Psk, Tkip, Aes}

    public interface IWlanDeviceInterface : IDeviceInterface
    {
        string ConnectedSsid { get; }
        int WlanRssi { get; }
        WlanAuthorizationType WlanAuthType { get; }
        WlanEncryptionType WlanEncryptionType { get; }
    }
}
