/*
 * Builds view items from the Common.Enums screen enums, with one create method per enum. Each
 * returned interface exposes an InitializeView, and only the help card's takes no selected device.
 */
namespace EvviLio.Interfaces
{
    public interface IViewItemFactory
    {
        View.IRegisterDeviceViewItem CreateRegisterDeviceViewItem(Common.Enums.RegisterDeviceViewItem RegisterDeviceView);
        View.IHelpCardViewItem CreateHelpCardViewItem(Common.Enums.ConfigHelpCardViewItem HelpCardView);
        View.IDeviceConfigViewItem CreateDeviceConfigViewItem(Common.Enums.DeviceConfigViewItem DeviceConfigView);
        View.IFirmwareUpdateViewItem CreateFirmwareUpdateViewItem(Common.Enums.FirmwareUpdateViewItem FirmwareUpdateView);
        IDeviceSelectorViewItem CreateDeviceSelectorViewItem(Common.Enums.DeviceSelectorViewItem DeviceSelectorView);

    }
}
