/*
 * Numeric codes for commands sent to a BlueCreation device and for events it reports, each set
 * numbered consecutively from zero.
 */
using DeviceLibrary.Common;
using DeviceLibrary.Win.Hid;
using Logger.Core;

namespace DeviceLibrary.Win.HidBlueCreation
{
    internal enum BlueCreationCommand
    {
        GetBootMode                         = 0x00,
        EnterFtm                            = 0x01,
        ExitFtm                             = 0x02,
        SetMic1                             = 0x03,
        UnsetMic1                           = 0x04,
        SetMic2                             = 0x05,
        UnsetMic2                           = 0x06,
        GetBattTemp                         = 0x07,
        GetBattCurrCharge                   = 0x08,
        GetBtMac                            = 0x09,
        GetVersion                          = 0x0a,
        DfuMode                             = 0x0b
    }

    /// <summary>
    /// Event codes do not equal their command codes: GetBtMac is 0x09 but EventBtMac is 0x04, so
    /// replies must be matched through this enum, not by reusing the command value.
    /// </summary>
    internal enum BlueCreationEvent
    {
        EventBootMode                       = 0x00,
        EventButtonState                    = 0x01,
        EventBattTemp                       = 0x02,
        EventBattCurrCharge                 = 0x03,
        EventBtMac                          = 0x04,
        EventVersion                        = 0x05
    }
}
