/*
 * Applies a firmware file given by path and reports progress, success, or a failure with an error
 * code through events instead of a return value.
 */
using System;
using DeviceLibrary.Core.CustomEventArgs;

namespace DeviceLibrary.Core
{
    public interface IFirmwareDriver
    {
        event EventHandler<FirmwareUpdateSucceededEventArgs> FirmwareUpdateSucceeded;
        event EventHandler<FirmwareProgressEventArgs> FirmwareProgessChanged;
        event EventHandler<FirmwareUpdateFailureEventArgs> FirmwareUpdateFailure;

        void ApplyFirmware(string path);
    }
}
