/*
 * Firmware update screens take the selected device, the UI service and optional state data.
 */
namespace EvviLio.Interfaces.View
{
	public interface IFirmwareUpdateViewItem
	{
		void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService, object stateData = null);
	}
}
