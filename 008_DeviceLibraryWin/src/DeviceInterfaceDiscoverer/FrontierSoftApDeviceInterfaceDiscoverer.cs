/*
 * Finds a device in soft-AP mode by watching network-address changes. When an active, non-virtual
 * adapter's first DNS server equals the expected address, it asks a UPnP interactor at that
 * address for the device and builds an info interface. A device with a different MAC replaces the
 * one already tracked. At most one device is tracked, in _frontierSoftApDeviceInterfaces and its
 * identifier. Plain boolean flags skip overlapping callbacks. The final Init runs on a background
 * task under _syncLock and clears both busy flags before raising the discovery event. Losing the
 * expected DNS raises a lost event and forgets the device; ForceRescan only logs.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using DeviceLibrary.Common;
using DeviceLibrary.Core;
using DeviceLibrary.Core.CustomEventArgs;
using DeviceLibrary.Core.DeviceInterfaces;
using DeviceLibrary.Win.DeviceInterfaces;
using DeviceLibrary.Win.UPnP;
using Logger.Core;

namespace DeviceLibrary.Win.DeviceInterfaceDiscoverer
{
    /// <summary>
    /// Discovers 'frontier' devices when they are changing to software AP mode.
    /// </summary>
    public class FrontierSoftApDeviceInterfaceDiscoverer : IDeviceInterfaceDiscoverer
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        
        // always going to have same ip address when connected to the softap
        private const string ExpectedIpAddress = "192.168.10.1";
        private readonly IUPnPInteractionFactory _interactionFactory;
        private readonly IDeviceInterfaceFactory _interfaceFactory;
        /// <summary>
        /// Parsed once so IsConnectedToExpectedDns compares IPAddress values rather than strings.
        /// </summary>
        private readonly IPAddress _expectedIp;

        private bool _scanning;

        // only listen for callbacks between start/stop
        private bool _listenForCallbacks; 

        // to prevent concurrent callbacks triggering
        private bool _handlingNetworkChange; 
        
        // to prevent concurrent device initialisations
        private bool _performingDeviceInit; 
        
        /// <summary>
        /// Null when no device is known; set to a one-element list only after Init succeeds.
        /// </summary>
        private List<IDeviceInterface> _frontierSoftApDeviceInterfaces;

        /// <summary>
        /// Holds uuid and mac entries and is compared against the MAC reported by the interactor to
        /// decide whether a new connection is the same device.
        /// </summary>
        private DeviceIdentifier _frontierSoftApDeviceIdentifier;
        private readonly object _syncLock = new object();
        #region Constructors and Destructors

        public FrontierSoftApDeviceInterfaceDiscoverer(IUPnPInteractionFactory upnpInteractionFactory, IDeviceInterfaceFactory interfaceFactory)
        {
            _interactionFactory = upnpInteractionFactory;
            _interfaceFactory = interfaceFactory;

            _scanning = false;
            _listenForCallbacks = false;
            _handlingNetworkChange = false;
            _performingDeviceInit = false;
            _expectedIp = IPAddress.Parse(ExpectedIpAddress);
        }

        #endregion

        #region Public Events

        /// <summary>
        /// Raised when an interface has been discovered.
        /// </summary>
        public event EventHandler<InterfaceFoundEventArgs> DidDiscoverDeviceInterface;

        /// <summary>
        /// Raised when an interface is lost.
        /// </summary>
        public event EventHandler<InterfaceLostEventArgs> DidLoseDeviceInterface;

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Subscribes to the static NetworkChange event. No check runs until the next address
        /// change, so a device joined before Start is found only once the address changes again.
        /// </summary>
        void IDeviceInterfaceDiscoverer.StartInterfaceDiscovery()
        {
            if (_scanning)
            {
                return;
            }

            Logger.Info("Starting interface discovery");
            
            NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
            _scanning = true;

            _listenForCallbacks = true;
        }

        /// <summary>
        /// Unsubscribes and stops listening, but leaves the tracked device and its interfaces in
        /// place without raising a lost event.
        /// </summary>
        void IDeviceInterfaceDiscoverer.StopInterfaceDiscovery()
        {
            if (!_scanning)
            {
                return;
            }

            Logger.Info("Stopping interface discovery");

            NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
            _scanning = false;

            _listenForCallbacks = false;
        }

        void IDeviceInterfaceDiscoverer.ForceRescan()
        {
            Logger.Info("Forcing a rescan");
            // doesn't do anything
        }

        #endregion

        #region Private

        /// <summary>
        /// The flags are read and written without a lock. The DNS scan can take a while, so
        /// _handlingNetworkChange is checked again after it, before being claimed.
        /// </summary>
        private void OnNetworkAddressChanged(object sender, EventArgs e)
        {
            if (!_listenForCallbacks || _handlingNetworkChange)
            {
                // not listening for events right now. or already handling an event.
                return;
            }

            Logger.Info("Network has changed check if we are connected to a device");

            // where pc is connected to a DNS
            var isDns = IsConnectedToExpectedDns();

            // concurrent callback possible, because the device changes the ip twice
            if (_handlingNetworkChange)
            {
                return;
            }

            // Once the flag is set, every exit from this method has to clear it, or all later
            // callbacks are ignored. On the success path the background task clears it after Init.
            _handlingNetworkChange = true;

            if (!isDns)
            {
                // This is just to send out an event to reset the UI
                Logger.Info("Network was not a valid connection");
                if (_frontierSoftApDeviceInterfaces != null && _frontierSoftApDeviceInterfaces.Count > 0)
                {
                    Logger.Info("Removing known device");
                    // Handlers run synchronously and receive the tracked list itself, which is
                    // cleared as soon as they return, so a handler must copy any entries it wants
                    // to keep.
                    CallDidLoseDeviceInterface(_frontierSoftApDeviceInterfaces, _frontierSoftApDeviceIdentifier);

                    _frontierSoftApDeviceInterfaces.Clear();
                    _frontierSoftApDeviceInterfaces = null;
                    _frontierSoftApDeviceIdentifier = null;
                }

                _handlingNetworkChange = false;

                return;
            }

            // Built before the known-device check because both the MAC comparison and the new
            // interface use it.
            var upnpInteraction = _interactionFactory.GetUPnPInteractor<FrontierUPnPInteraction>(ExpectedIpAddress);

            if (_frontierSoftApDeviceIdentifier != null)
            {
                bool isSameDevice;
                try
                {
                    // GetMacAddress queries the device. If it throws, the busy flag is cleared so
                    // later callbacks still run, and the exception goes back to the NetworkChange
                    // caller.
                    isSameDevice = ((IDeviceIdentifier)_frontierSoftApDeviceIdentifier).IsEqual(upnpInteraction.GetMacAddress() ) == true;
                }
                catch
                {
                    _handlingNetworkChange = false;
                    throw;
                }

                if (isSameDevice)
                {
                    Logger.Info("Network was same as known network");
                    _handlingNetworkChange = false;
                    return;
                }

                // we already found a device, so we need to cleanup the old ones
                if (_frontierSoftApDeviceInterfaces != null && _frontierSoftApDeviceInterfaces.Count > 0)
                {
                    Logger.Info("Removing known device as have a new one");
                    CallDidLoseDeviceInterface(_frontierSoftApDeviceInterfaces, _frontierSoftApDeviceIdentifier);

                    // cleanup previous interfaces
                    _frontierSoftApDeviceInterfaces.Clear();
                    _frontierSoftApDeviceInterfaces = null;
                    _frontierSoftApDeviceIdentifier = null;
                }
            }

            // The interface is created before Init. An empty identifier means no usable device
            // answered, so it is cleaned up and the flag cleared, leaving nothing tracked.
            var newInfoInterface = _interfaceFactory.Create<UPnPDeviceInterface>(upnpInteraction);

            var deviceIdentifier = newInfoInterface.DeviceIdentifier;

            // make sure we got a device id before continuing
            if (String.IsNullOrEmpty(deviceIdentifier))
            {
                ((IDeviceInterface)newInfoInterface).Cleanup();

                _handlingNetworkChange = false;
                return;
            }

            // Init runs off the callback thread. If it throws, both flags are cleared and nothing
            // is stored, so the next address change starts over.
            TaskEx.Run(() =>
            {
                // concurrent callback possible
                if (_performingDeviceInit)
                {
                    return;
                }

                _performingDeviceInit = true;

                lock (_syncLock)
                {
                    try
                    {
                        newInfoInterface.Init();
                    }
                    catch (Exception ex)
                    {
                        Logger.Info("Device initialisation failed: " + ex.Message);
                        _handlingNetworkChange = false;
                        _performingDeviceInit = false;
                        return;
                    }
                    var newInterfaces = new List<IDeviceInterface>
                    {
                        (IDeviceInterface)newInfoInterface
                    };

                    // The key records the interface's identifier as uuid plus its MAC. That MAC is
                    // what later callbacks compare against.
                    var thisIdentifier = new DeviceIdentifier(new Dictionary<String, String>
                    {
                        {"uuid", deviceIdentifier},
                        {"mac", ((IInfoDeviceInterface)newInfoInterface).MacAddress}
                    });

                    _frontierSoftApDeviceInterfaces = newInterfaces;
                    _frontierSoftApDeviceIdentifier = thisIdentifier;

                    _handlingNetworkChange = false;
                    _performingDeviceInit = false;

                    // Both flags are already clear when handlers run, so a handler that triggers
                    // another address change is not ignored. The event is raised while _syncLock
                    // is held.
                    CallDidDiscoverDeviceInterface(newInterfaces, thisIdentifier);
                }
            });
        }

        // Bit of an optimization to check we have the correct DNS meaning we might have a valid SoftAP connection
        private bool IsConnectedToExpectedDns()
        {
            // An adapter counts only if it is up, is not loopback or tunnel, has no "virtual" in
            // its name or description in any case, and is not the loopback adapter by description.
            // Only the first DNS address of each such adapter is compared; an adapter described as
            // "Virtual Ethernet Adapter" is skipped before its DNS is read.
            var isConnectedOnCorrectNic = false;

            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // windows doesn't properly wait for the network stack to update... so need to check for some of this network stack
                // stuff
                if (nic.OperationalStatus == OperationalStatus.Up &&
                    (nic.NetworkInterfaceType != NetworkInterfaceType.Loopback) &&
                    (nic.NetworkInterfaceType != NetworkInterfaceType.Tunnel) &&
                    (nic.Description.IndexOf("virtual", StringComparison.OrdinalIgnoreCase) < 0
                     && nic.Name.IndexOf("virtual", StringComparison.OrdinalIgnoreCase) < 0) &&
                    (!nic.Description.Equals("Microsoft Loopback Adapter", StringComparison.OrdinalIgnoreCase)))
                {
                    var properties = nic.GetIPProperties();
                    if (properties.DnsAddresses.Count > 0)
                    {
                        // we are assuming the the new network interface's DNS is first, which is the case when connecting to
                        // one of our devices.
                        isConnectedOnCorrectNic = properties.DnsAddresses[0].Equals(_expectedIp);
                        if (isConnectedOnCorrectNic)
                        {
                            Logger.Info("Found correct ip address on nic dns");
                            break;
                        }
                    }
                }
            }

            return isConnectedOnCorrectNic;
        }

        /// <summary>
        /// Handlers are invoked synchronously on the thread that raised the change: the background
        /// Init task for discoveries, the NetworkChange callback for losses.
        /// </summary>
        private void CallDidDiscoverDeviceInterface(IEnumerable<IDeviceInterface> newInterfaces, IDeviceIdentifier deviceIdentifer)
        {
            if (DidDiscoverDeviceInterface != null)
            {
                DidDiscoverDeviceInterface(this, new InterfaceFoundEventArgs(newInterfaces, deviceIdentifer));
            }
        }

        private void CallDidLoseDeviceInterface(IEnumerable<IDeviceInterface> lostInterfaces, IDeviceIdentifier deviceIdentifier)
        {
            if (DidLoseDeviceInterface != null)
            {
                DidLoseDeviceInterface(this, new InterfaceLostEventArgs(lostInterfaces, deviceIdentifier));
            }
        }

        #endregion
    }
}
