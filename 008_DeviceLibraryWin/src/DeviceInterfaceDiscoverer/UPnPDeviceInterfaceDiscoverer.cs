using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using DeviceLibrary.Common;
using DeviceLibrary.Core;
using DeviceLibrary.Core.CustomEventArgs;
using DeviceLibrary.Core.DeviceInterfaces;
using DeviceLibrary.Core.Models;
using DeviceLibrary.Win.DeviceInterfaces;
using DeviceLibrary.Win.Hid;
using DeviceLibrary.Win.UPnP;
using Interop.UPNPlib;
using Logger.Core;

namespace DeviceLibrary.Win.DeviceInterfaceDiscoverer
{
    /// <summary>
    /// Concrete implementation of the <see cref="IDeviceInterfaceDiscoverer"/> interface
    /// </summary>
    public class UPnPDeviceInterfaceDiscoverer : IDeviceInterfaceDiscoverer, IUPnPDeviceFinderCallback
    {
        #region Public Events

        /// <summary>
        /// An event that inform subscribers a device has been found that the <see cref="IDeviceInterfaceDiscoverer"/> supports
        /// </summary>
        public event EventHandler<InterfaceFoundEventArgs> DidDiscoverDeviceInterface;

        /// <summary>
        /// An event that informs subscribers a device has been lost that the <see cref="IDeviceInterfaceDiscoverer"/> supports
        /// </summary>
        public event EventHandler<InterfaceLostEventArgs> DidLoseDeviceInterface;

        #endregion

        #region Internal Global Events

        /// <summary>
        /// A global event that informs all interface discoverers that a device was found
        /// </summary>
        /// <remarks>
        /// Useful for proxy interfaces that need to borrow another interface
        /// </remarks>
        internal static event EventHandler<InterfaceFoundEventArgs> GlobalDidDiscoverDevice;

        /// <summary>
        /// A global event that informs all interface discoverers that a device was lost
        /// </summary>
        /// <remarks>
        /// Useful for proxy interfaces that need to borrow another interface
        /// </remarks>
        internal static event EventHandler<InterfaceLostEventArgs> GlobalDidLoseDevice;

        #endregion

        #region Private Members

        private readonly object _syncLock = new object();
        private readonly string _service;
        private bool _scanning;
        private bool _listenForCallbacks;
        private int _upnpDevicesCode;
        private readonly IUPnPDeviceFinder _deviceFinder;
        private readonly IUPnPInteractionFactory _interactionFactory;
        private readonly IDeviceInterfaceFactory _interfaceFactory;
        private readonly Dictionary<IDeviceIdentifier, List<IDeviceInterface>> _uPnPDeviceInterfaces;

        // this is sorta a hack here, because we don't get proper add/remove messages 
        // to identify when there are more speakers out there apart from the first
        // we're going to constantly make sure that every speaker is still on the network
        private readonly System.Timers.Timer _missingDeviceTimer;

        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion

        /// <summary>
        /// The finder, interaction factory and interface factory are injected; the timer is created
        /// here but only started by StartInterfaceDiscovery, so no check runs before discovery
        /// begins.
        /// </summary>
        public UPnPDeviceInterfaceDiscoverer(IUPnPDeviceFinder deviceFinder, IUPnPInteractionFactory upnpInteractionFactory, IDeviceInterfaceFactory interfaceFactory)
        {
            _deviceFinder = deviceFinder;
            _interactionFactory = upnpInteractionFactory;
            _interfaceFactory = interfaceFactory;
            // "upnp:rootdevice" makes the finder report every root device on the network; model
            // filtering happens later in IsFoundUPnPDeviceSupported.
            _service = "upnp:rootdevice";
            _scanning = false;
            _uPnPDeviceInterfaces = new Dictionary<IDeviceIdentifier, List<IDeviceInterface>>();
            // The interval is in milliseconds, so 30000 gives one missing-device check every 30
            // seconds.
            _missingDeviceTimer = new System.Timers.Timer(30000);
        }

        #region IDeviceInterfaceDiscovery Methods

        /// <summary>
        /// Start the discovery process
        /// </summary>
        void IDeviceInterfaceDiscoverer.StartInterfaceDiscovery()
        {
            // Guards against a second start, which would create another async find and attach the
            // Elapsed handler twice.
            if (_scanning) return;

            Logger.Info("Starting interface discovery");
            _scanning = true;

            // Set before the find starts so that callbacks arriving straight away are not dropped
            // by the _listenForCallbacks checks.
            _listenForCallbacks = true;
            // The returned code identifies this find and is kept for StartAsyncFind,
            // CancelAsyncFind and ForceRescan.
            _upnpDevicesCode = _deviceFinder.CreateAsyncFind(_service, 0, this);
            _deviceFinder.StartAsyncFind(_upnpDevicesCode);

            // The handler is attached on start and detached on stop, so each start/stop pair
            // leaves exactly one subscription.
            _missingDeviceTimer.Elapsed += MissingDeviceTimerOnElapsed;
            _missingDeviceTimer.Start();
        }

        /// <summary>
        /// Stop the discovery process
        /// </summary>
        void IDeviceInterfaceDiscoverer.StopInterfaceDiscovery()
        {
            if (!_scanning) return;

            Logger.Info("Stopping interface discovery");
            _scanning = false;

            // Cleared before the find is cancelled so that callbacks still in flight are ignored
            // and the device map is left untouched.
            _listenForCallbacks = false;
            _deviceFinder.CancelAsyncFind(_upnpDevicesCode);

            _missingDeviceTimer.Elapsed -= MissingDeviceTimerOnElapsed;
            _missingDeviceTimer.Stop();
        }

        /// <summary>
        /// Forces the discover to rescan
        /// </summary>
        void IDeviceInterfaceDiscoverer.ForceRescan()
        {
            Logger.Info("Forcing a rescan");
            // Only restarts the find while scanning, reusing the code from the last
            // CreateAsyncFind.
            if (_scanning)
            {
                _deviceFinder.StartAsyncFind(_upnpDevicesCode);
            } 
        }

        #endregion

        #region IUPnPDeviceFinderCallback

        void IUPnPDeviceFinderCallback.DeviceAdded(int findData, UPnPDevice device)
        {
            // Callbacks outside a scan and devices with an unsupported model number are ignored.
            if (device == null || !_listenForCallbacks || !IsFoundUPnPDeviceSupported(device))
            {
                return;
            }

            Logger.InfoFormat("Compatible UPnP device found - [{0}]", device.UniqueDeviceName);
            
            // Only "ZD2B" passes the support check, so this always resolves to the Frontier
            // interactor here.
            IUPnPInteraction upnpInteraction = GetUPnPCommandObject(device);
            DeviceInterface newInfoInterface = _interfaceFactory.Create<UPnPDeviceInterface>(upnpInteraction);

            string deviceIdentifier = newInfoInterface.DeviceIdentifier;
            // Without an identifier the device cannot be keyed or matched on removal, so the
            // interface is cleaned up and dropped.
            if (string.IsNullOrEmpty(deviceIdentifier))
            {
                (newInfoInterface as IDeviceInterface).Cleanup();
                return;
            }

            // Init and registration run off the finder's callback thread; the lock serialises
            // concurrent additions of the same device.
            TaskEx.Run(() =>
                                      {
                                          lock (_syncLock)
                                          {
                                              // Covering the case of having multiple of the same interface
                                              if (!_uPnPDeviceInterfaces.Keys.Any(pair => pair.IsEqual(deviceIdentifier)))
                                              {
                                                  // Gotta initialize it
                                                  newInfoInterface.Init();

                                                  var interfaceList = new List<IDeviceInterface> { newInfoInterface as IDeviceInterface };
                                                  // The key stores both the uuid and the MAC address,
                                                  // and the missing-device check reads the "uuid"
                                                  // entry back out of it.
                                                  var newInterfaces = new DeviceIdentifier(new Dictionary<string, string> { { "uuid", deviceIdentifier }, { "mac", (newInfoInterface as IInfoDeviceInterface).MacAddress } });
                                                  _uPnPDeviceInterfaces.Add(newInterfaces, interfaceList);
                                                  // Raised while the lock is held, so subscribers run
                                                  // before any other addition can proceed.
                                                  CallDidDiscoverDeviceInterface(interfaceList, newInterfaces);
                                              }
                                          }  
                                      }) ;
        }

        /// <summary>
        /// Like DeviceAdded, this reads and changes the map under _syncLock.
        /// </summary>
        void IUPnPDeviceFinderCallback.DeviceRemoved(int findData, string uuid)
        {
            if (!_listenForCallbacks)
            {
                return;
            }

            Logger.InfoFormat("Compatible UPnP device lost - [{0}]", uuid);

            IDeviceIdentifier knownDevice;
            lock (_syncLock)
            {
                // Matching is on the interfaces' DeviceIdentifier value, not on the key, so the UDN
                // must be "uuid:" followed by exactly that value.
                if (IsKnownDevice(uuid, out knownDevice))
                {
                    var destroyList = _uPnPDeviceInterfaces[knownDevice];
                    if (destroyList != null)
                    {
                        var returnedList = new List<IDeviceInterface>();
                        foreach (var inter in destroyList)
                        {
                            inter.Cleanup();
                            returnedList.Add(inter);
                            // Removing the key inside the loop is safe because iteration runs over the
                            // list value, not the dictionary.
                            _uPnPDeviceInterfaces.Remove(knownDevice);
                        }
                        // Subscribers receive the interfaces after Cleanup has already run on them.
                        CallDidLoseDeviceInterface(returnedList, knownDevice);
                    }
                }
                else
                {
                    Logger.Info("Lost device was not known");
                }
            }
        }

        /// <summary>
        /// The async find keeps reporting adds and removals after the initial search, so nothing is
        /// stopped here.
        /// </summary>
        void IUPnPDeviceFinderCallback.SearchComplete(int findData)
        {
            Logger.Info("UPnP search complete - should still be searching");
        }

        #endregion

        /// <summary>
        /// Looks up each known uuid directly, because the finder does not reliably report every
        /// speaker's arrival or departure.
        /// </summary>
        private void MissingDeviceTimerOnElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (!_listenForCallbacks || _uPnPDeviceInterfaces.Count == 0)
            {
                return;
            }

            Logger.Info("Checking for missing UPnP devices");
            // The timer is stopped while lookups run so that slow checks do not overlap; it is
            // restarted once all of them finish.
            _missingDeviceTimer.Stop();

            var tasks = new List<Task>();

            // Taken while the keys are read, so an addition or removal cannot change the map
            // under the loop.
            lock (_syncLock)
            {
                foreach (var deviceIdentifier in _uPnPDeviceInterfaces.Keys)
                {
                    string uuid;
                    if (deviceIdentifier.DeviceIdentifierData.TryGetValue("uuid", out uuid))
                    {
                        var task = TaskEx.Run(() =>
                                                             {
                                                                 // FindByUDN needs the "uuid:" prefix; a stored value
                                                                 // "abc" is looked up as "uuid:abc".
                                                                 var device = _deviceFinder.FindByUDN(string.Format("uuid:{0}", uuid));
                                                                 if (device == null)
                                                                 {
                                                                     Logger.InfoFormat("Could not find [{0}], calling remove", uuid);

                                                                     (this as IUPnPDeviceFinderCallback).DeviceRemoved(_upnpDevicesCode, string.Format("uuid:{0}", uuid));
                                                                 }
                                                             });
                        tasks.Add(task);
                    }
                }
            }

            // If no key had a "uuid" entry, the timer is not restarted, and checks stay off until
            // discovery is stopped and started again.
            if (tasks.Count > 0)
            {
                TaskEx.WhenAll(tasks).ContinueWith(task =>
                                                     {
                                                         _missingDeviceTimer.Start();
                                                     });
            }
        }

        private bool IsFoundUPnPDeviceSupported(IUPnPDevice foundDevice)
        {
            // This is the only model accepted, so the WMS branch in GetUPnPCommandObject is never
            // reached through DeviceAdded.
            return foundDevice.ModelNumber == "ZD2B";
        }

        private IUPnPInteraction GetUPnPCommandObject(IUPnPDevice foundDevice)
        {
            IUPnPInteraction result = null;
            switch (foundDevice.ModelNumber)
            {
                case "ZD2B":
                    result = _interactionFactory.GetUPnPInteractor<FrontierUPnPInteraction>(foundDevice);
                    break;

                case "Bowers & Wilkins WMS Speaker Device":
                    result = _interactionFactory.GetUPnPInteractor<WmsUPnPInteraction>(foundDevice);
                    break;

            }

            // Null for any model number without a matching case.
            return result;
        }

        /// <summary>
        /// Returns whether or not the passed in identifier is known to us
        /// </summary>
        /// <param name="uuid"></param>
        /// <returns></returns>
        private bool IsKnownDevice(string uuid, out IDeviceIdentifier knownDevice)
        {
            // Returns false with a null out value when nothing is known yet.
            if (_uPnPDeviceInterfaces.Count == 0)
            {
                knownDevice = null;
                return false;
            }

            bool result = false;
            knownDevice = null;
            foreach (var interfaceList in _uPnPDeviceInterfaces)
            {
                if (interfaceList.Value != null)
                {
                    // Only entries that are DeviceInterface instances are compared; any other
                    // IDeviceInterface in a list is skipped.
                    if (interfaceList.Value.OfType<DeviceInterface>().Any(castListItem => string.Format("uuid:{0}", castListItem.DeviceIdentifier) == uuid))
                    {
                        result = true;
                        knownDevice = interfaceList.Key;
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Informs subscribers on the DidDiscover event that a new interface has been discovered
        /// </summary>
        /// <param name="newInterfaces">The new <see cref="IDeviceInterface"/></param>
        /// <param name="deviceIdentifer"></param>
        private void CallDidDiscoverDeviceInterface(IEnumerable<IDeviceInterface> newInterfaces, IDeviceIdentifier deviceIdentifer)
        {
            var eventArgs = new InterfaceFoundEventArgs(newInterfaces, deviceIdentifer);
            // Subscribers are invoked synchronously on the calling thread, and the global event
            // fires after the instance event.
            if (DidDiscoverDeviceInterface != null)
            {
                DidDiscoverDeviceInterface(this, eventArgs);
            }

            // Static, so every discoverer instance's subscribers hear about devices found by any
            // instance.
            if (GlobalDidDiscoverDevice != null)
            {
                GlobalDidDiscoverDevice(this, eventArgs);
            }
        }

        /// <summary>
        /// Informs subscribers on the DidLose event that a device has been lost
        /// </summary>
        /// <param name="lostInterfaces"></param>
        /// <param name="deviceIdentifier"></param>
        private void CallDidLoseDeviceInterface(IEnumerable<IDeviceInterface> lostInterfaces, IDeviceIdentifier deviceIdentifier)
        {
            var eventArgs = new InterfaceLostEventArgs(lostInterfaces, deviceIdentifier);
            if (DidLoseDeviceInterface != null)
            {
                DidLoseDeviceInterface(this, eventArgs);
            }

            // Static, so subscribers across all instances are told of the loss.
            if (GlobalDidLoseDevice != null)
            {
                GlobalDidLoseDevice(this, eventArgs);
            }
        }
    }
}
