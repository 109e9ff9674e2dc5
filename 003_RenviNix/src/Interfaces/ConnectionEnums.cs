using DeviceLibrary.Win;

using DeviceLibrary.Core;

using RenviNix.Classes;

namespace RenviNix.Interfaces
{
    /// <summary>
    /// Connection types for USB, WIRED, WIRELESS, ADHOC, AP and UNKNOWN.
    /// </summary>
    public enum SpeakerConnectionType
    {
        UnknownConnection = 0,
        WiredConnection = 1,
        WirelessConnection = 2,
        AdhocConnection = 3,
        ApConnection = 4,
        UsbConnection = 5,
        /// <summary>
        /// Explicit values suggest these numbers are stored or compared, so existing ones should
        /// not be renumbered.
        /// </summary>
        PingConnection = 6,
        /// <summary>
        /// From here on: states the program's views test for; no discoverer of this library
        /// reports them yet.
        /// </summary>
        Bluetooth = 7,
        BluetoothLowEnergy = 8,
        Off = 9,
        WifiFirmwareUpdate = 10,
        FirmwareUpdateCancelledState = 11,
    }

    /// <summary>
    /// Useful enum decribing the sound quality of a device.
    /// </summary>
    public enum SpeakerWirelessStrengthType
    {
        /// <summary>
        /// Values are percentages from 0 to 100 in steps of 25.
        /// </summary>
        noWireless = 0,
        poorWireless = 25,
        marginalWireless = 50,
        goodWireless = 75,
        excellentWireless = 100
    }
}
