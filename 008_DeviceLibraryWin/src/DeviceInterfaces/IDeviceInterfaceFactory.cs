/*
 * Creates a DeviceInterface of type T from an untyped argument list.
 */
using DeviceLibrary.Common;
using Logger.Core;

namespace DeviceLibrary.Win.DeviceInterfaces
{
    public interface IDeviceInterfaceFactory
    {
        DeviceInterface Create<T>(params object[] parameters) where T : DeviceInterface;
    }
}
