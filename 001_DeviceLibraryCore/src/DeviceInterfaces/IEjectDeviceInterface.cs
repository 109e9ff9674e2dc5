using System;
using DeviceLibrary.Core.CustomEventArgs;

namespace DeviceLibrary.Core.DeviceInterfaces
{
    public interface IEjectDeviceInterface : IDeviceInterface
    {
        // This event only fires when the eject is sucessful (i.e no errors happened)
        event EventHandler<DeviceEjectEventArgs> DeviceEjected;

        // Puts the drive into the eject mode. Will only mount in eject mode
        void Eject();
    }
}
