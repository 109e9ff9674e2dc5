/*
 * Read-only identity and status values of a device, all exposed as strings, battery level
 * included.
 */
namespace DeviceLibrary.Core.DeviceInterfaces
{
    public interface IInfoDeviceInterface : IDeviceInterface
    {
        string MacAddress { get; }
        string SerialNumber { get; }
        string FirmwareVersion { get; }
        string DeviceName { get; }
        string BatteryLevel { get; }
    }
}
