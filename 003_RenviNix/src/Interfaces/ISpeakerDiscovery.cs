using System;

using RenviNix.Classes;
using DeviceLibrary.Core;
using Interop.UPNPlib;

namespace RenviNix.Interfaces
{
    /// <summary>
    /// Shared by all discovery kinds for both found and lost events.
    /// </summary>
    public delegate void deviceStateChange(ISpeakerDevice pDevice);

    /// <summary>
    /// Common interface for network, serial and bluetooth device detections.
    /// </summary>
    public interface ISpeakerDiscovery
    {
        event deviceStateChange OnDeviceFound;
        event deviceStateChange OnDeviceLost;
        bool StartScanning();
        void StopScanning(Action<ISpeakerDiscovery> speakerDiscovery);
        /// <summary>
        /// May be left empty by implementations that have no test device.
        /// </summary>
        void CreateTestDevice();
    }
}
