using System;
using System.Collections.Generic;
using DeviceLibrary.Core.CustomEventArgs;

namespace DeviceLibrary.Core
{
    public interface IDeviceManager
    {
        /// <summary>
        /// Exposes a mutable List, so callers can change it directly without raising the device
        /// events.
        /// </summary>
        List<IDevice> Devices { get; }

        event EventHandler<DeviceFoundEventArgs> DidDiscoverDevice;
        event EventHandler<DeviceLostEventArgs> DidLoseDevice;
        event EventHandler<DeviceUpdatedEventArgs> DidUpdateDevice;

        // Changes the status of the device scanner
        // If this manager doesn't have any interface discoverers returns nothing.
        void StartDiscovery();
        void StopDiscovery();

        // Add or remove interface discoverers to the device manager.
        // Changes the status of the discoverers based on the status of the manager...
        void AddDeviceInterfaceDiscoverer(IDeviceInterfaceDiscoverer newDiscoverer);
        void RemoveDeviceInterfaceDiscoverer(IDeviceInterfaceDiscoverer remDiscoverer);

        /// <summary>
        /// Asks for a fresh scan; like the discoverer version, it need not change any device.
        /// </summary>
        void ForceRescan();
    }
}
