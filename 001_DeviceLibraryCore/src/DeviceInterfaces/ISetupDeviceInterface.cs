/*
 * Network setup in two steps: scan for wireless networks as NetworkModel entries, then join one,
 * with results delivered through callbacks.
 */
using System;
using System.Collections.Generic;
using DeviceLibrary.Core.Models;

namespace DeviceLibrary.Core.DeviceInterfaces
{
    public interface ISetupDeviceInterface : IDeviceInterface
    {
        void ScanForWirelessNetworks(Action<IList<NetworkModel>> completionHandler);
       void JoinNetwork(NetworkModel network, Action<bool> completionHandler);
    }
}
