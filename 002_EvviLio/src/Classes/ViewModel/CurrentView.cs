namespace EvviLio.Classes.ViewModel
{
    /// <summary>
    /// The tab shown on the device info page.
    /// </summary>
    public enum CurrentView
    {
        DeviceInfo,
        DeviceSettings,
        Firmware
    }
}
