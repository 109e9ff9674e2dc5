/*
 * Creates interface discoverers by type, with an overload that passes extra arguments along.
 */
namespace DeviceLibrary.Core
{
    public interface IDeviceInterfaceDiscovererFactory
    {
        IDeviceInterfaceDiscoverer Get<T>() where T : IDeviceInterfaceDiscoverer;
        IDeviceInterfaceDiscoverer Get<T>(params object[] args) where T : IDeviceInterfaceDiscoverer;
    }
}
