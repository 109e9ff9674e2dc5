/*
 * Hands out firmware drivers of type T, built either parameterless, which needs new(), or from
 * untyped arguments.
 */
using DeviceLibrary.Core;
using Logger.Core;

namespace DeviceLibrary.Win.FirmwareDrivers
{
    public interface IFirmwareDriverFactory
    {
        IFirmwareDriver GetFirmwareDriver<T>() where T : IFirmwareDriver, new();
        IFirmwareDriver GetFirmwareDriver<T>(params object[] parameters) where T : IFirmwareDriver;
    }
}
