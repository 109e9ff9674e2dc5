/*
 * Contract for device config screens, initialized with the selected device, the UI service and
 * optional state.
 */
namespace EvviLio.Interfaces.View
{
	public interface IDeviceConfigViewItem
	{
		void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService, object stateData = null);
	}
}
