using DeviceLibrary.Core;

namespace DeviceLibrary.Common
{
    /// <summary>
    /// A factory that is used by the Manager class to retrieve a concrete implementation of the IDeviceManager
    /// </summary>
    public class DeviceManagerFactory : IDeviceManagerFactory
    {
        /// <summary>
        /// Each call returns a new manager with its own devices and discoverers.
        /// </summary>
        IDeviceManager IDeviceManagerFactory.GetDeviceManager()
        {
            return new DeviceManager();
        }
    }
}
