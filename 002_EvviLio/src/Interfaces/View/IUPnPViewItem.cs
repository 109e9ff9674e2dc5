/*
 * Same initialization contract as the config views: selected device, UI service and optional
 * state.
 */
namespace EvviLio.Interfaces.View
{
	public interface IUPnPViewItem
	{
		void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService, object stateData = null);
	}
}
