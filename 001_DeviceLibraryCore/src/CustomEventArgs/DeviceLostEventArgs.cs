/*
 * Event data for DidLoseDevice that names the device that disappeared, in a public field.
 */
using System;

namespace DeviceLibrary.Core.CustomEventArgs
{
    public class DeviceLostEventArgs : EventArgs
    {
        public IDevice LostDevice;

        public DeviceLostEventArgs(IDevice lostDevice)
        {
            LostDevice = lostDevice;
        }
    }
}
