/*
 * Registration screens receive the selected device, the UI service and optional state data on
 * initialization.
 */
namespace EvviLio.Interfaces.View
{
	public interface IRegisterDeviceViewItem
	{
		void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService, object stateData = null);
	}
}
