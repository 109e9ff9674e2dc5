/*
 * Empty event data; raising FirmwareUpdateSucceeded is itself the whole signal.
 */
using System;

namespace DeviceLibrary.Core.CustomEventArgs
{
    public class FirmwareUpdateSucceededEventArgs : EventArgs
    {
        public FirmwareUpdateSucceededEventArgs()
        {
        }
    }
}
