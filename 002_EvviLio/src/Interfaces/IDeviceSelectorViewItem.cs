/*
 * Contract for selector views, set up with a selected device and the UI service.
 */
namespace EvviLio.Interfaces
{
	public interface IDeviceSelectorViewItem
	{
		void InitializeView(View.ISpeakerDeviceViewItem selectedDevice, IUIService uiService);
	}
}
