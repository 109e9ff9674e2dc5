/*
 * Supplies an IDeviceManager to callers without exposing how it is built.
 */
namespace DeviceLibrary.Core
{
    public interface IDeviceManagerFactory
    {
        IDeviceManager GetDeviceManager();
    }
}
