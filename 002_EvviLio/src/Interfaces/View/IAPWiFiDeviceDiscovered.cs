/*
 * Selector view that tracks speaker devices as they are found or lost, finds entries by MAC id and
 * clears them.
 */
using RenviNix.Interfaces;

namespace EvviLio.Interfaces.View
{
	public interface IAPWiFiDeviceDiscovered : IDeviceSelectorViewItem
	{
        ISpeakerDeviceViewItem GetDeviceByMACId(string macId);
		void onDeviceFound(ISpeakerDevice pDevice);
		void onDeviceLost(ISpeakerDevice pDevice);
		void ClearAllDevices();
	}
}
