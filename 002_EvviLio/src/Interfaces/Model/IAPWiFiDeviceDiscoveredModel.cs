/*
 * Starts and stops a scan; StartScanning reports success as a bool.
 */
namespace EvviLio.Interfaces.Model
{
	public interface IAPWiFiDeviceDiscoveredModel
	{
		bool StartScanning();
		void StopScanning();
	}
}
