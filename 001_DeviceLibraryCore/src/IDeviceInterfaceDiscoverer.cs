using System;
using DeviceLibrary.Core.DeviceInterfaces;
using DeviceLibrary.Core.CustomEventArgs;

namespace DeviceLibrary.Core
{
    /// <summary>
    /// Discovery stays off until its creator starts it; rescans do not replace start and stop.
    /// </summary>
    public interface IDeviceInterfaceDiscoverer
    {
        void StartInterfaceDiscovery();
        void StopInterfaceDiscovery();

        // Forces a rescan for protocols. Not guaranteed to change interface status
        void ForceRescan();

        // Creator calls start and stop discovery manually
        event EventHandler<InterfaceFoundEventArgs> DidDiscoverDeviceInterface;
        event EventHandler<InterfaceLostEventArgs> DidLoseDeviceInterface;
    }
}
