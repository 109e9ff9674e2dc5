/*
 * A device modeled as a set of capability interfaces that are added and removed over time and
 * looked up by type.
 */
using DeviceLibrary.Core.DeviceInterfaces;

namespace DeviceLibrary.Core
{
    public interface IDevice
    {
        T BestInterfaceForProtocol<T>() where T : class;
        void AddInterface(IDeviceInterface newInterface);
        void RemoveInterface(IDeviceInterface remInterface);
        bool HasInterfaces();
    }
}
