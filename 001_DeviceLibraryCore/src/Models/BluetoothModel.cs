/*
 * Plain data pair of a Bluetooth device's name and MAC address.
 */
namespace DeviceLibrary.Core.Models
{
    public class BluetoothModel
    {
        public string BluetoothDeviceName;
        public string BluetoothMacAddress;
    }
}
