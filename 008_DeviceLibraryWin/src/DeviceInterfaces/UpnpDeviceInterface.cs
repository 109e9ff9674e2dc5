/*
 * Presents a device reached over UPnP through several capability interfaces, backed by an
 * IUPnPInteraction. Init fetches sixteen values in parallel into fields, and most getters return
 * those cached fields, so they hold defaults until Init has run. The identifier is fetched lazily,
 * and the paired-device list is fetched again on every read. Joining a network and getting a
 * firmware driver first raise an expect-loss notice carrying the identifier. Renaming, scanning,
 * joining and paired-list clearing all go through the interaction object.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Threading.Tasks;
using DeviceLibrary.Common;
using DeviceLibrary.Core;
using DeviceLibrary.Core.DeviceInterfaces;
using DeviceLibrary.Core.Models;
using DeviceLibrary.Win.FirmwareDrivers;
using DeviceLibrary.Win.UPnP;
using Logger.Core;

namespace DeviceLibrary.Win.DeviceInterfaces
{
    [ExcludeFromCodeCoverage]
    internal class UPnPDeviceInterface : DeviceInterface, IInfoDeviceInterface, IWlanDeviceInterface, ISettingsDeviceInterface, ISetupDeviceInterface, INetworkDeviceInterface, IFirmwareDeviceInterface, IPairedDeviceInterface
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType); 
        private readonly IUPnPInteraction _upnpInteraction;
        private readonly IFirmwareDriverFactory _firmwareDriverFactory;

        private string _deviceIdentifier;
        private string _macAddress;
        private string _firmwareVersion;
        private string _deviceName;
        private string _serialNumber;
        private string _connectedSsid;
        private int _wlanRssi;
        private string _ipAddress;
        private string _subnet;
        private string _gateway;
        private string _primaryDns;
        private string _secondaryDns;
        private bool _dhcp;
        private WlanAuthorizationType _authType;
        private WlanEncryptionType _encryptionType;
        private NetworkConnectionType _connectionType;
        /// <summary>
        /// Cached answer to whether the device supports clearing its paired list. It is false until
        /// Init sets it.
        /// </summary>
        private bool _canClearPairedList;

        /// <summary>
        /// The priority defaults to 200, the same value the HID interfaces register with. Callers
        /// can pass a different one.
        /// </summary>
        public UPnPDeviceInterface(IUPnPInteraction upnpInteraction, IFirmwareDriverFactory firmwareDriverFactory, int priority = 200)
        {
            Logger.Debug("Instantiating");

            _upnpInteraction = upnpInteraction;
            _firmwareDriverFactory = firmwareDriverFactory;

            RegisterPriorityForInterface(this, priority);
        }

        public override string DeviceIdentifier
        {
            get
            {
                // Cached after the first non-empty result; prefers the UUID and falls back to the
                // MAC address when the device gives no UUID (an empty one).
                if (string.IsNullOrEmpty(_deviceIdentifier))
                {
                    var uuid = _upnpInteraction.GetUuid();
                    _deviceIdentifier = string.IsNullOrEmpty(uuid) ? _upnpInteraction.GetMacAddress() : uuid;
                }

                return _deviceIdentifier;
            }
        }

        /// <summary>
        /// Every action writes a different field, so the parallel runs never write the same field.
        /// Parallel.ForEach returns only after all actions finish, and an exception from any action
        /// surfaces as an AggregateException.
        /// </summary>
        public override void Init()
        {
            var tasks = new List<System.Action>
                            {
                                () => _deviceName = _upnpInteraction.GetFriendlyName(),
                                () => _firmwareVersion = _upnpInteraction.GetFirmwareVersion(),
                                () => _macAddress = _upnpInteraction.GetMacAddress(),
                                () => _serialNumber = _upnpInteraction.GetSerial(),
                                () => _connectedSsid = _upnpInteraction.GetCurrentSsid(),
                                () => { int wlanRssi; _wlanRssi = int.TryParse(_upnpInteraction.GetWlanRssi(), out wlanRssi) ? wlanRssi : 0; },
                                () => _ipAddress = _upnpInteraction.GetIpAddress(),
                                () => _subnet = _upnpInteraction.GetSubnet(),
                                () => _gateway = _upnpInteraction.GetGateway(),
                                () => _primaryDns = _upnpInteraction.GetPrimaryDns(),
                                () => _secondaryDns = _upnpInteraction.GetSecondaryDns(),
                                () => _dhcp = _upnpInteraction.GetIsUsingDhcp(),
                                () => _authType = _upnpInteraction.GetAuthType(),
                                () => _encryptionType = _upnpInteraction.GetEncryptionType(),
                                () => _connectionType = _upnpInteraction.GetConnectionType(),
                                () => _canClearPairedList = _upnpInteraction.SupportsClearingPairedDeviceList()
                            };

            // At most three interaction calls run at the same time.
            Parallel.ForEach(tasks, new ParallelOptions { MaxDegreeOfParallelism = 3 }, actionItem => actionItem());
        }

        string IInfoDeviceInterface.MacAddress
        {
            get { return _macAddress; }
        }

        string IInfoDeviceInterface.SerialNumber
        {
            get { return _serialNumber; }
        }

        string IInfoDeviceInterface.FirmwareVersion
        {
            get { return _firmwareVersion; }
        }

        string IInfoDeviceInterface.DeviceName
        {
            get { return _deviceName; }
        }

        string IInfoDeviceInterface.BatteryLevel
        {
            // A fixed value; this interface never queries the device for a battery level.
            get { return "100%"; }
        }

        string IWlanDeviceInterface.ConnectedSsid
        {
            get { return _connectedSsid; }
        }

        int IWlanDeviceInterface.WlanRssi
        {
            get { return _wlanRssi; }
        }

        WlanAuthorizationType IWlanDeviceInterface.WlanAuthType
        {
            get { return _authType; }
        }

        WlanEncryptionType IWlanDeviceInterface.WlanEncryptionType
        {
            get { return _encryptionType; }
        }

        /// <summary>
        /// The cached name changes only when the device accepts the new name. The callback gets the
        /// same result and may be null.
        /// </summary>
        void ISettingsDeviceInterface.UpdateName(string name, System.Action<bool> callback)
        {
            var result =_upnpInteraction.SetFriendlyName(name);

            if (result)
            {
                _deviceName = name;
            }

            if (callback != null)
            {
                callback(result);
            }
        }

        void ISetupDeviceInterface.ScanForWirelessNetworks(System.Action<IList<NetworkModel>> completionHandler)
        {
            // With a null handler no scan is requested at all. Otherwise the scan and the handler
            // call are passed together as one delegate to TaskEx.Run.
            if (completionHandler != null)
            {
                TaskEx.Run(() => completionHandler(_upnpInteraction.GetWirelessNetworks()));
            }
        }

        void ISetupDeviceInterface.JoinNetwork(NetworkModel network, System.Action<bool> completionHandler)
        {
            // The loss notice is raised before the handler check. With a null handler, only the
            // notice happens and no connect call is made.
            RaiseExpectLossOfInterfaces(DeviceIdentifier);

            if (completionHandler != null)
            {
                TaskEx.Run(() =>
                {
                    var connect = _upnpInteraction.ConnectToWirelessNetwork(network);
                    completionHandler(connect);
                });
            }
        }

        string INetworkDeviceInterface.IpAddress
        {
            get { return _ipAddress; }
        }

        string INetworkDeviceInterface.Subnet
        {
            get { return _subnet; }
        }

        string INetworkDeviceInterface.Gateway
        {
            get { return _gateway; }
        }

        string INetworkDeviceInterface.PrimaryDns
        {
            get { return _primaryDns; }
        }

        string INetworkDeviceInterface.SecondaryDns
        {
            get { return _secondaryDns; }
        }

        bool INetworkDeviceInterface.Dhcp
        {
            get { return _dhcp; }
        }

        NetworkConnectionType INetworkDeviceInterface.ConnectionType
        {
            get { return _connectionType; }
        }

        IFirmwareDriver IFirmwareDeviceInterface.GetFirmwareDriver()
        {
            // The driver type is chosen by the concrete type of _upnpInteraction, and only one
            // branch also passes the device identifier.
            RaiseExpectLossOfInterfaces(DeviceIdentifier);

            return _upnpInteraction is FrontierUPnPInteraction
                       ? _firmwareDriverFactory.GetFirmwareDriver<FrontierUPnPFirmwareDriver>(DeviceIdentifier, _upnpInteraction)
                       : _firmwareDriverFactory.GetFirmwareDriver<WmsUPnPFirmwareDriver>(_upnpInteraction);
        }

        bool IPairedDeviceInterface.CanClearPairedDeviceList
        {
            get { return _canClearPairedList; }
        }

        IEnumerable<string> IPairedDeviceInterface.PairedDeviceList
        {
            // Not cached: each read asks the device for its paired list again.
            get { return _upnpInteraction.GetPairedDeviceList(); }
        }

        void IPairedDeviceInterface.ClearPairedDeviceList()
        {
            // The clear request is passed to TaskEx.Run. No expect-loss notice is raised, and the
            // method reports no result.
            TaskEx.Run(() => _upnpInteraction.ClearPairedDeviceList());
        }

        void IDeviceInterface.Cleanup()
        {
        }
    }
}
