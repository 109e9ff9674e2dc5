/*
 * Builds a device list from the interfaces that discoverers report, and tells listeners when
 * devices appear, change or disappear. Each discoverer's found and lost events are routed into
 * handlers that match the event's identifier against the known identifiers by IsEqual, then add or
 * remove interfaces on that Device. A flag records whether discovery is running, so discoverers
 * added or removed later are started or stopped to match. Identifiers marked through
 * ExpectLossOfInterfaces keep a device registered after it loses all its interfaces, until a later
 * discovery clears the mark.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DeviceLibrary.Core;
using DeviceLibrary.Core.CustomEventArgs;
using Logger.Core;

namespace DeviceLibrary.Common
{
    internal class DeviceManager :IDeviceManager
    {
        /// <summary>
        /// This is set only after every discoverer has been started, and cleared after every one
        /// has been stopped.
        /// </summary>
        private bool _discoveryStarted;
        private static readonly ILog Log = LogManager.GetLogger<DeviceManager>();
        private readonly List<IDeviceInterfaceDiscoverer> _discoverers;
        /// <summary>
        /// Each key is the identifier from a device's first sighting. Later events find it by
        /// scanning with IsEqual, not by key lookup.
        /// </summary>
        private readonly IDictionary<IDeviceIdentifier, IDevice> _devices;
        /// <summary>
        /// Holds identifiers of devices expected to drop out briefly; such devices are kept even
        /// when they have no interfaces left.
        /// </summary>
        private readonly IList<IDeviceIdentifier> _resettingDevices;

        internal DeviceManager(IDictionary<IDeviceIdentifier, IDevice> devices = null)
        {
            _discoveryStarted = false;
            _discoverers = new List<IDeviceInterfaceDiscoverer>();
            _devices = devices ?? new Dictionary<IDeviceIdentifier, IDevice>();
            _resettingDevices = new List<IDeviceIdentifier>();
        }

        #region IDeviceManager Implementation

        /// <summary>
        /// This returns a new list on each call, so callers cannot add or remove devices through
        /// it.
        /// </summary>
        List<IDevice> IDeviceManager.Devices { get { return _devices.Values.ToList(); } }

        public event EventHandler<DeviceFoundEventArgs> DidDiscoverDevice;
        public event EventHandler<DeviceLostEventArgs> DidLoseDevice;
        public event EventHandler<DeviceUpdatedEventArgs> DidUpdateDevice;

        void IDeviceManager.StartDiscovery()
        {
            Log.Debug("StartDiscovery called");
            foreach (var discoverer in _discoverers)
            {
                discoverer.StartInterfaceDiscovery();
            }
            _discoveryStarted = true;
        }

        void IDeviceManager.StopDiscovery()
        {
            Log.Debug("StopDiscovery called");
            foreach (var discoverer in _discoverers)
            {
                discoverer.StopInterfaceDiscovery();
            }
            _discoveryStarted = false;
        }

        void IDeviceManager.AddDeviceInterfaceDiscoverer(IDeviceInterfaceDiscoverer newDiscoverer)
        {
            // Null and duplicate discoverers are ignored, so the handlers are never subscribed
            // twice.
            if (newDiscoverer == null || _discoverers.Contains(newDiscoverer)) return;

            newDiscoverer.DidDiscoverDeviceInterface += OnDidDiscoverDeviceInterface;
            newDiscoverer.DidLoseDeviceInterface += OnDidLoseDeviceInterface;

            // A discoverer added while discovery runs starts at once; otherwise it waits for
            // StartDiscovery.
            if (_discoveryStarted)
            {
                Log.DebugFormat("DiscoveryStarted [true], starting {0}", newDiscoverer.GetType().Name);
                newDiscoverer.StartInterfaceDiscovery();
            }

            _discoverers.Add(newDiscoverer);
        }

        void IDeviceManager.RemoveDeviceInterfaceDiscoverer(IDeviceInterfaceDiscoverer remDiscoverer)
        {
            if (remDiscoverer == null || !_discoverers.Contains(remDiscoverer)) return;

            // Handlers are detached before stopping, so events raised while the discoverer stops
            // no longer reach this manager.
            remDiscoverer.DidDiscoverDeviceInterface -= OnDidDiscoverDeviceInterface;
            remDiscoverer.DidLoseDeviceInterface -= OnDidLoseDeviceInterface;

            if (_discoveryStarted)
            {
                Log.DebugFormat("DiscoveryStarted [true], stopping {0}", remDiscoverer.GetType().Name);
                remDiscoverer.StopInterfaceDiscovery();
            }

            _discoverers.Remove(remDiscoverer);
        }

        void IDeviceManager.ForceRescan()
        {
            Log.Debug("ForceRescan called");
            // The predicate ignores the discoverer, so either every discoverer rescans or none
            // does; nothing happens while discovery is stopped.
            foreach (var discoverer in _discoverers.Where(discoverer => _discoveryStarted))
            {
                discoverer.ForceRescan();
            }
        }

        private void OnDidDiscoverDeviceInterface(object sender, InterfaceFoundEventArgs e)
        {
            // Events with no interfaces or no identifier are dropped before any device is created.
            if (e.NewInterfaces == null || !e.NewInterfaces.Any() || e.DeviceIdentifier == null) return;

            IDevice device;
            IDeviceIdentifier deviceId = null;

            var newDevicefound = true;

            //Check to see whether this is a known device or not
            foreach (var id in _devices)
            {
                // The first known identifier that matches wins, so later matches are never used.
                if (!id.Key.IsEqual(e.DeviceIdentifier)) continue;

                newDevicefound = false;
                deviceId = id.Key;
                break;
            }

            if (newDevicefound)
            {
                Log.Info("New device found");
                device = new Device();
                var devId = e.DeviceIdentifier;
                // A new device is keyed by the event's own identifier, which later events must
                // match through IsEqual.
                _devices[devId] = device;
            }
            else
            {
                Log.Info("Known device found");
                device = _devices[deviceId];
            }

            //Add all new interfaces
            foreach (var inter in e.NewInterfaces)
            {
                var brokenInter = inter as DeviceInterface;
                if (brokenInter != null)
                {
                    // Only channels derived from DeviceInterface can announce an expected loss, so
                    // only they can mark a device as resetting.
                    brokenInter.ExpectLossOfInterfaces += OnExpectLossOfInterfaces;
                }

                Log.DebugFormat("Adding interface [{0}]", inter.GetType().Name);
                
                device.AddInterface(inter);
            }

            //Notify the world
            if (newDevicefound)
            {
                CallDidDiscoverDevice(device);
            }
            else
            {
                // Rediscovery clears the resetting mark, so a later full loss removes the device
                // normally.
                if (_resettingDevices.Contains(deviceId))
                    _resettingDevices.Remove(deviceId);
                Log.InfoFormat("Found device was updated - [{0}]", e.DeviceIdentifier);
                CallDidUpdateDevice(device);
            }
        }

        private void OnDidLoseDeviceInterface(object sender, InterfaceLostEventArgs e)
        {
            //validation
            if (e.LostInterfaces == null || !e.LostInterfaces.Any() || _devices.Count == 0 || e.DeviceIdentifier == null)
                return;

            var knownDevice = false;

            IDeviceIdentifier deviceId = null;

            //Check to see whether this is a known device or not
            foreach (var id in _devices)
            {
                if (!id.Key.IsEqual(e.DeviceIdentifier)) continue;
                
                knownDevice = true;
                deviceId = id.Key;
                break;
            }

            Log.DebugFormat("Lost device is known? [{0}]", knownDevice);

            // Losses for unknown devices are ignored and raise no event.
            if (!knownDevice)
                return;

            //Remove all Lost interfaces
            var device = _devices[deviceId];
            foreach (var inter in e.LostInterfaces)
            {
                var brokenInter = inter as DeviceInterface;
                if (brokenInter != null)
                {
                    // The handler is detached so a removed channel can no longer mark this device
                    // as resetting.
                    brokenInter.ExpectLossOfInterfaces -= OnExpectLossOfInterfaces;
                }
                
                device.RemoveInterface(inter);
            }

            // Example: a device with one channel is marked resetting and then loses that channel.
            // HasInterfaces is false but the mark is present, so the device stays and
            // DidUpdateDevice fires. Without the mark it is removed and DidLoseDevice fires.
            if (!device.HasInterfaces() && !_resettingDevices.Contains(deviceId))
            {
                _devices.Remove(deviceId);
                CallDidLoseDevice(device);
            }
            else
            {
                Log.InfoFormat("Lost device was updated - [{0}]", e.DeviceIdentifier);
                CallDidUpdateDevice(device);
            }
        }

        /// <summary>
        /// This matches the string identifier through IsEqual(string) against the known
        /// identifiers; if none matches, no mark is set.
        /// </summary>
        private void OnExpectLossOfInterfaces(object sender, ExpectLossEventArgs e)
        {
            IDeviceIdentifier devId = null;
            foreach (var id in _devices)
            {
                if (!id.Key.IsEqual(e.DeviceIdentifier)) continue;
                
                Log.DebugFormat("Expecting to lose device - [{0}]", e.DeviceIdentifier);
                devId = id.Key;
                break;
            }

            // Each identifier is held at most once, so a single Remove clears it.
            if (devId != null && !_resettingDevices.Contains(devId)) _resettingDevices.Add(devId);
        }
        #endregion
        /// <summary>
        /// All three raise helpers run inline within the discoverer's event callback and do nothing
        /// when there are no subscribers.
        /// </summary>
        private void CallDidDiscoverDevice(IDevice newDevice)
        {
            if (DidDiscoverDevice != null)
                DidDiscoverDevice(this, new DeviceFoundEventArgs(newDevice));
        }

        private void CallDidUpdateDevice(IDevice updateDevice)
        {
            if (DidUpdateDevice != null)
                DidUpdateDevice(this, new DeviceUpdatedEventArgs(updateDevice));
        }

        private void CallDidLoseDevice(IDevice lostDevice)
        {
            if (DidLoseDevice != null)
                DidLoseDevice(this, new DeviceLostEventArgs(lostDevice));
        }
    }
}
