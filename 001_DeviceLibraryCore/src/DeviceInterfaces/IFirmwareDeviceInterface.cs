/*
 * Interface capability that hands out the driver used to apply firmware.
 */
namespace DeviceLibrary.Core.DeviceInterfaces
{
    public interface IFirmwareDeviceInterface : IDeviceInterface
    {
        IFirmwareDriver GetFirmwareDriver();
    }
}
