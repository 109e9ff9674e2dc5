/*
 * Read-only IP configuration of a device plus the kind of link it uses; Unknown is zero, so an
 * unset NetworkConnectionType defaults to it.
 */
namespace DeviceLibrary.Core.DeviceInterfaces
{
    public enum  NetworkConnectionType
    {
        Unknown = 0,
        Ap,
        Wlan,
        Ethernet
    }

    public interface INetworkDeviceInterface : IDeviceInterface
    {
        string IpAddress { get; }
        string Subnet { get; }
        string Gateway { get; }
        string PrimaryDns { get; }
        string SecondaryDns { get; }
        bool Dhcp { get; }
        NetworkConnectionType ConnectionType { get; }
    }
}
