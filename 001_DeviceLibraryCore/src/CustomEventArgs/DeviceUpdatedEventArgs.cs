/*
 * Event data for DidUpdateDevice that passes the updated device to handlers through a public
 * field.
 */
using System;

namespace DeviceLibrary.Core.CustomEventArgs
{
    public class DeviceUpdatedEventArgs : EventArgs
    {
        public IDevice UpdatedDevice;

        public DeviceUpdatedEventArgs(IDevice updatedDevice)
        {
            UpdatedDevice = updatedDevice;
        }
    }
}
