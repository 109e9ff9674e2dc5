/*
 * Wraps a device manager fitted with four interface discoverers and exposes its results as
 * ISpeakerDevice found and lost events. StartScanning and StopScanning attach or detach the
 * manager's events and start or stop discovery, guarded by one flag. Each discovered or updated
 * device with info, WLAN and network interfaces gets a SpeakerFrontierDevice whose methods are
 * bound as delegates onto a SpeakerDevice. The raw device and the SpeakerDevice are kept as a pair
 * in _foundDevices so a lost event can be mapped back to the SpeakerDevice.
 */
using RenviNix.Interfaces;

using DeviceLibrary.Common;
using DeviceLibrary.Core;
using DeviceLibrary.Core.CustomEventArgs;
using DeviceLibrary.Core.DeviceInterfaces;
using DeviceLibrary.Win.DeviceInterfaceDiscoverer;

using Logger.Core;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace RenviNix.Classes
{
    internal class SpeakerFrontierDiscovery : ISpeakerDiscovery
    {
        private readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Pairs the raw device reported by the manager with the SpeakerDevice handed to listeners,
        /// so loss events can be matched by the raw device.
        /// </summary>
        private class SpeakerComparer
        {
            internal IDevice FrontierDevice { get; private set; }
            internal ISpeakerDevice ControlDevice { get; private set; }

        	internal SpeakerComparer(IDevice frontierDevice, ISpeakerDevice controlDevice)
            {
                FrontierDevice = frontierDevice;
                ControlDevice = controlDevice;
            }
        }

        private readonly List<SpeakerComparer> _foundDevices;
        private readonly IDeviceManager _wrappedDiscoverer;
        private bool _currentlyScanning;

        /// <summary>
        /// When set, this lets the caller return an existing SpeakerDevice for a given serial
        /// number and IP, which the discovered device then drives. A null return makes a new
        /// SpeakerDevice.
        /// </summary>
        public ShouldTargetDevice ShouldTargetDevice;
        
        public event deviceStateChange OnDeviceFound;
        public event deviceStateChange OnDeviceLost;

        internal SpeakerFrontierDiscovery()
        {
            _foundDevices = new List<SpeakerComparer>();
            _currentlyScanning = false;
            IDeviceManagerFactory deviceManagerFactory = new DeviceManagerFactory();
            _wrappedDiscoverer = deviceManagerFactory.GetDeviceManager();
            IDeviceInterfaceDiscovererFactory discovererFactory = new DeviceInterfaceDiscovererFactory();
            _wrappedDiscoverer.AddDeviceInterfaceDiscoverer(
                discovererFactory.Get<UPnPDeviceInterfaceDiscoverer>());
            _wrappedDiscoverer.AddDeviceInterfaceDiscoverer(
                discovererFactory.Get<FrontierSoftApDeviceInterfaceDiscoverer>());
            _wrappedDiscoverer.AddDeviceInterfaceDiscoverer(
                discovererFactory.Get<HidDeviceInterfaceDiscoverer>());
            _wrappedDiscoverer.AddDeviceInterfaceDiscoverer(
                discovererFactory.Get<BlueCreationDeviceInterfaceDiscoverer>());
        }

        /// <summary>
        /// Returns false, and changes nothing, when a scan is already running. Otherwise it
        /// subscribes and starts discovery.
        /// </summary>
        public bool StartScanning()
        {
            if (_currentlyScanning)
            {
                _log.Info("StartScannning:: Already scanning");
                return false;
            }

            _log.Info("StartScanning:: Starting scan");
            ChangeScannerState(true);
            return true;
        }

        /// <summary>
        /// The callback runs only when a scan was actually stopped. If no scan was running, it is
        /// not invoked.
        /// </summary>
        public void StopScanning(Action<ISpeakerDiscovery> stopScanningCallback)
        {
            if (!_currentlyScanning)
            {
                _log.Info("StopScanning:: Not scanning");
                return;
            }

            _log.Info("StopScanning:: Stopping scan");
            ChangeScannerState(false);
            stopScanningCallback(this);
        }

        /// <summary>
        /// The flag is set first, then handlers are attached before discovery starts, so no event
        /// is missed. Stopping detaches the same three handlers before discovery stops.
        /// </summary>
        private void ChangeScannerState(bool state)
        {
            _currentlyScanning = state;
            if (state)
            {
                _wrappedDiscoverer.DidDiscoverDevice += WrappedDiscovererOnDidDiscoverDevice;
                _wrappedDiscoverer.DidLoseDevice += WrappedDiscovererOnDidLoseDevice;
                _wrappedDiscoverer.DidUpdateDevice += WrappedDiscovererOnDidUpdateDevice;
                _wrappedDiscoverer.StartDiscovery();
            }
            else
            {
                _wrappedDiscoverer.DidDiscoverDevice -= WrappedDiscovererOnDidDiscoverDevice;
                _wrappedDiscoverer.DidLoseDevice -= WrappedDiscovererOnDidLoseDevice;
                _wrappedDiscoverer.DidUpdateDevice -= WrappedDiscovererOnDidUpdateDevice;
                _wrappedDiscoverer.StopDiscovery();
            }
        }

        private void WrappedDiscovererOnDidDiscoverDevice(object sender, DeviceFoundEventArgs e)
        {
            var device = CreateFrontierDevice(e.NewDevice);
            if (device != null)
            {
                _foundDevices.Add(new SpeakerComparer(e.NewDevice, device));
                CallFoundDevice(device);
            }
        }

        /// <summary>
        /// If several pairs match the lost device, the loop leaves device and toRemove at the last
        /// match, so only that one pair is removed and one lost event is raised.
        /// </summary>
        private void WrappedDiscovererOnDidLoseDevice(object sender, DeviceLostEventArgs e)
        {
            ISpeakerDevice device = null;
            SpeakerComparer toRemove = null;

            foreach (var item in _foundDevices.Where(item => item.FrontierDevice.Equals(e.LostDevice)))
            {
                device = item.ControlDevice;
                toRemove = item;
            }

            if (toRemove != null)
            {
                _foundDevices.Remove(toRemove);
            }

            if (device != null)
            {
                CallLostDevice(device);
            }
        }

        /// <summary>
        /// An update is handled like a discovery: a new SpeakerDevice pair is added next to any
        /// earlier pair for the same raw device, and OnDeviceFound fires again.
        /// </summary>
        private void WrappedDiscovererOnDidUpdateDevice(object sender, DeviceUpdatedEventArgs e)
        {
            var device = CreateFrontierDevice(e.UpdatedDevice);
            if (device != null)
            {
                _foundDevices.Add(new SpeakerComparer(e.UpdatedDevice, device));
                CallFoundDevice(device);
            }
        }

        private void CallFoundDevice(ISpeakerDevice device)
        {
            if (OnDeviceFound != null)
            {
                OnDeviceFound(device);
            }
        }

        private void CallLostDevice(ISpeakerDevice device)
        {
            if (OnDeviceLost != null)
            {
                OnDeviceLost(device);
            }
        }

        public void CreateTestDevice()
        {
        }

        /// <summary>
        /// Returns null, so no event is raised, when the device lacks any of the info, WLAN or
        /// network interfaces. Otherwise it binds the new SpeakerFrontierDevice's methods onto the
        /// control device, sets its serial, unique ID and IP, and refreshes its details.
        /// </summary>
        private SpeakerDevice CreateFrontierDevice(IDevice device)
        {
            SpeakerDevice controlDevice = null;

            IInfoDeviceInterface infoInterface = device.BestInterfaceForProtocol<IInfoDeviceInterface>();
            IWlanDeviceInterface wlanInterface = device.BestInterfaceForProtocol<IWlanDeviceInterface>();
            INetworkDeviceInterface networkInterface = device.BestInterfaceForProtocol<INetworkDeviceInterface>();

            if (infoInterface == null || wlanInterface == null || networkInterface == null)
            {
                return null;
            }
            
            if (ShouldTargetDevice != null)
            {
                controlDevice = ShouldTargetDevice(infoInterface.SerialNumber, networkInterface.IpAddress);
            }

            if (controlDevice == null)
            {
                controlDevice = new SpeakerDevice();
            }
            
            var concreteDevice = new SpeakerFrontierDevice(device, controlDevice);

            // These delegates route the SpeakerDevice's scan, status refresh, settings, equality
            // and signal calls to the SpeakerFrontierDevice built for this discovery.
            controlDevice.GetWirelessScansAction = concreteDevice.GetWirelessScans;
            controlDevice.UpdateFromDeviceXmlAction = concreteDevice.UpdateDeviceDetailsFromStatusXml;
            controlDevice.SetDetailsOverwriteAction = concreteDevice.SetDetails;
            controlDevice.CheckForEqualSpeakerFunc = concreteDevice.CheckForEqualSpeaker;
            controlDevice.SignalFunc = concreteDevice.Signal;
            controlDevice.SerialNo = infoInterface.SerialNumber;
            controlDevice.UniqueDeviceIdentifier = infoInterface.SerialNumber;
            controlDevice.UpnpDevice = null;
            controlDevice.IPAddress = networkInterface.IpAddress;

            // This runs last, after every delegate and identifier above is in place.
            controlDevice.UpdateDeviceDetailsFromStatusXml(true);

            return controlDevice;
        }
    }
}
