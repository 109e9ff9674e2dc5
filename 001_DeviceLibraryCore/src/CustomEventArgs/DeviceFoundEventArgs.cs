/*
 * Event data for DidDiscoverDevice that hands the newly found device to handlers through a public
 * field.
 */
using System;

namespace DeviceLibrary.Core.CustomEventArgs
{
    public class DeviceFoundEventArgs : EventArgs
    {
        public IDevice NewDevice;

        public DeviceFoundEventArgs(IDevice newDevice)
        {
            NewDevice = newDevice;
        }
    }
}
