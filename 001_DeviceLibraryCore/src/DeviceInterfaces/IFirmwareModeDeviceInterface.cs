namespace DeviceLibrary.Core.DeviceInterfaces
{
    /// <summary>
    /// Mode changes are void calls with no callback, so callers must watch for the result another
    /// way.
    /// </summary>
    public interface IFirmwareModeDeviceInterface : IDeviceInterface
    {
        // Puts the drive into firmware mode
        void EnterFirmwareMode();

        // Asks the drive to exit firmware mode.
        // This could take 20 or so seconds...
        void ExitFirmwareMode();
    }
}
