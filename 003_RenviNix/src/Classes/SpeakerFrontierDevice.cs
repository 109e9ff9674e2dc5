using System;
using System.Collections.Generic;
using RenviNix.Interfaces;
using System.Linq;

using DeviceLibrary.Core;
using DeviceLibrary.Core.DeviceInterfaces;
using DeviceLibrary.Core.Models;

using Logger.Core;

namespace RenviNix.Classes
{
    internal sealed partial class SpeakerFrontierDevice : SpeakerDevice
    {
        private readonly ILog _log;

        /// <summary>
        /// When set, every read and write goes to this device instead of to this object, so the
        /// display object handed out by discovery is the one that gets updated.
        /// </summary>
        private readonly SpeakerDevice _executionContextDevice;

        readonly IInfoDeviceInterface _infoInterface;
        readonly ISetupDeviceInterface _setupInterface;
        readonly ISettingsDeviceInterface _settingsInterface;
        readonly IWlanDeviceInterface _wlanInterface;
        readonly INetworkDeviceInterface _networkInterface;
        readonly IFirmwareDeviceInterface _firmwareInterface;
        readonly IPairedDeviceInterface _pairedInterface;

        /// <summary>
        /// Entries are reported as the SSID plus a bracketed security tag, e.g. "Home(NONE)";
        /// SetWiFiDetails later cuts at the last '(' to get the name back.
        /// </summary>
        public void GetWirelessScans(Action<List<string>> pAction)
        {
            _setupInterface.ScanForWirelessNetworks(networkModels =>
            {
                var networks = new List<string>();
                foreach (var networkModel in networkModels)
                {
                    var currentWifi = networkModel.Ssid;
                    // Only Privacy "1" is treated as secured; any other value, including null, is
                    // tagged as open.
                    if (networkModel.Privacy == "1")
                    {
                        currentWifi = currentWifi + "(UNKNOWN)";
                    }
                    else
                    {
                        currentWifi = currentWifi + "(NONE)";
                    }
                    networks.Add(currentWifi);
                }
                // Filtering runs on the tagged string, so the regex sees the suffix as well as the
                // SSID.
                networks.RemoveAll(wirelessSpeaker => SpeakerFilterRegex.IsMatch(wirelessSpeaker));
                pAction(networks);
            });
        }

        /// <summary>
        /// The throwException flag is not consulted here; any exception from the interfaces
        /// propagates to the caller.
        /// </summary>
        internal override void UpdateDeviceDetailsFromStatusXml(bool throwException)
        {
            var device = this as SpeakerDevice;
            if (_executionContextDevice != null)
            {
                device = _executionContextDevice;
            }

            device.Name = _infoInterface.DeviceName;
            device.ConnectionType = GetConnectionType(_networkInterface.ConnectionType);
            device.Encryption = GetEncryptionType();
            device.MacAddress = _infoInterface.MacAddress;
            device.SubnetAddress = _networkInterface.Subnet;
            device.GatewayAddress = _networkInterface.Gateway;
            device.DNS1Address = _networkInterface.PrimaryDns;
            device.DNS2Address = _networkInterface.SecondaryDns;
            device.IsDHCP = _networkInterface.Dhcp;
            device.FullFirmwareVersion = GetUsableFirmwareVersion(_infoInterface.FirmwareVersion);
            device.SSID = _wlanInterface.ConnectedSsid;
        }

        private string GetEncryptionType()
        {
            var result = "";
            switch (_wlanInterface.WlanAuthType)
            {
                case WlanAuthorizationType.Open:
                    result = "OPEN";
                    break;
                case WlanAuthorizationType.Wep:
                    result = "WEP";
                    break;
                case WlanAuthorizationType.Wpa:
                    // WPA with any encryption other than TKIP is reported as the mixed AES+TKIP
                    // label.
                    result = _wlanInterface.WlanEncryptionType == WlanEncryptionType.Tkip ? "WPA-PSK-TKIP" : "WPA-PSK-AES(CCMP)+TKIP";
                    break;
                default:
                    // Every auth type not matched above, not only WPA2, falls through to the WPA2
                    // label.
                    result = "WPA2-PSK-AES(CCMP)+TKIP";
                    break;
            }
            
            return result;
        }

        /// <summary>
        /// Buckets the raw RSSI: 0 is no wireless, 1-25 poor, 26-50 marginal, 51-75 good, above 75
        /// excellent. Negative values land in poor.
        /// </summary>
        public SpeakerWirelessStrengthType Signal()
        {
            var rssi = _wlanInterface.WlanRssi;
            SpeakerWirelessStrengthType result;
            if (rssi == 0)
            {
                result = SpeakerWirelessStrengthType.noWireless;
            }
            else if (rssi <= 25)
            {
                result = SpeakerWirelessStrengthType.poorWireless;
            }
            else if (rssi <= 50)
            {
                result = SpeakerWirelessStrengthType.marginalWireless;
            }
            else if (rssi <= 75)
            {
                result = SpeakerWirelessStrengthType.goodWireless;
            }
            else
            {
                result = SpeakerWirelessStrengthType.excellentWireless;
            }
            return result;
        }

        private SpeakerConnectionType GetConnectionType(NetworkConnectionType connectionType)
        {
            SpeakerConnectionType spkrConnection;

            switch (connectionType)
            {
                case NetworkConnectionType.Ap:
                    spkrConnection = SpeakerConnectionType.ApConnection;
                    break;
                case NetworkConnectionType.Ethernet:
                    spkrConnection = SpeakerConnectionType.WiredConnection;
                    break;
                case NetworkConnectionType.Wlan:
                    spkrConnection = SpeakerConnectionType.WirelessConnection;
                    break;
                default:
                    spkrConnection = SpeakerConnectionType.UnknownConnection;
                    break;
            }

            return spkrConnection;
        }

        /// <summary>
        /// A speaker still in its own access-point mode is treated as not yet set up; wired,
        /// wireless and unknown all count as set up.
        /// </summary>
        private bool IsAlreadySetup()
        {
            return GetConnectionType(_networkInterface.ConnectionType) != SpeakerConnectionType.ApConnection;
        }

        internal void SetDetails(
                                        Dictionary<string, object> pDetails, 
                                        SetDetailsAction pAction, 
                                        ISettingsProgressCallback settingsProgressCallback = null
                                    )
        {
            // Runs on a pool thread because SetWiFiDetails blocks for up to three minutes while
            // waiting for the join.
            TaskEx.Run(() => SetDetailsAsync(pDetails, pAction, settingsProgressCallback));
        }

        private void SetDetailsAsync(
                                         Dictionary<string, object> pDetails, 
                                         SetDetailsAction pAction, 
                                         ISettingsProgressCallback settingsProgressCallback
                                    )
        {
            var context = this as SpeakerDevice;

            if (_executionContextDevice != null)
            {
                context = _executionContextDevice;
            }

            // A TCPIP entry must be exactly Dictionary<string, string>; subclasses or other
            // dictionary types are rejected.
            if (pDetails.ContainsKey(TCPIP) && pDetails[TCPIP].GetType() != typeof (Dictionary<string, string>))
            {
                if (settingsProgressCallback != null)
                {
                    settingsProgressCallback.InvalidParameters(context);
                }
                else
                {
                    throw new ArgumentException("Argument type is not valid, argument value should be a Dictionary<string, string>", TCPIP);                    
                }
                return;
            }

            // All other values must be exactly string. With a callback the first bad key is
            // reported and the method returns; without one it throws.
            foreach (var key in pDetails.Keys.Where(key => key != TCPIP && pDetails[key].GetType() != typeof (string)))
            {
                if (settingsProgressCallback != null)
                {
                    settingsProgressCallback.InvalidParameters(context);
                }
                else
                {
                    throw new ArgumentException("Argument type is not valid, argument value should be a string", key);                    
                }
                return;
            }

            // This flag is cleared only when pAction is given; with a null action it stays true
            // after the call.
            context._InSetDetail = true;

            // Wi-Fi is joined only when the details contain an SSID or TCPIP entry; the variable
            // is true when neither is present.
            var bUpdateTCPIP = !pDetails.ContainsKey(WIFI_SSID) && !pDetails.ContainsKey(TCPIP);
            // Renaming is skipped when the trimmed new name equals the current one.
            if (pDetails.ContainsKey(NEW_NAME) && pDetails[NEW_NAME].ToString().Trim() != context.Name)
            {
                _log.Info("Executing change name");
                OnWillChangeName(context, pDetails);
                SetDeviceName(pDetails);                
            }

            if (!bUpdateTCPIP)
            {
                _log.Info("Executing set wifi details");
                OnWillChangeNetworking(context, pDetails);
                // This call blocks until the join callback fires or the wait limit is reached.
                SetWiFiDetails(pDetails);
            }

            _log.Debug("Executing callback action");
            if (pAction != null)
            {
                context._InSetDetail = false;
                // The action may run before the rename callback has written UPDATED_NAME, since
                // UpdateName completes through its own callback.
                pAction(pDetails, context);
            }
        }

        private void SetDeviceName(Dictionary<string, object> pDetails)
        {
            SpeakerDevice executionContext = this;
            if (_executionContextDevice != null)
            {
                executionContext = _executionContextDevice;
            }

            // The trimmed name is both sent and stored, so the name comparison in SetDetailsAsync
            // stays consistent.
            string newName = pDetails[NEW_NAME].ToString().Trim();
            _settingsInterface.UpdateName(newName, result =>
            {
                if (result)
                {
                    executionContext.Name = newName;
                    executionContext.NotifyPropertyChanged("ForceChangeName");
                    pDetails[UPDATED_NAME] = "SUCCESS";
                }
                else
                {
                    pDetails[UPDATED_NAME] = "FAILED";
                }

                OnDidChangedName(executionContext, pDetails, result);
            });
        }

        private void SetWiFiDetails(Dictionary<string, object> pDetails)
        {
            bool finishedJoin = false;
            var count = 0;
            
            _setupInterface.ScanForWirelessNetworks(networks =>
            {
                SpeakerDevice executionContext = this;
                if (_executionContextDevice != null)
                {
                    executionContext = _executionContextDevice;
                }

                // A TCPIP entry with no WIFI_SSID leaves this empty, and the Substring below then
                // throws because LastIndexOf returns -1.
                string newWiFiDetail = pDetails.ContainsKey(WIFI_SSID) ? pDetails[WIFI_SSID].ToString().Trim() : string.Empty;
                string newPassword = pDetails.ContainsKey(WIFI_PASS) ? pDetails[WIFI_PASS].ToString().Trim() : string.Empty;

                // Strips the security tag added by GetWirelessScans, e.g. "Home(NONE)" gives
                // "Home".
                var wifiName = newWiFiDetail.Substring(0, newWiFiDetail.LastIndexOf('('));

                //find the network
                NetworkModel netModel =
                    networks.FirstOrDefault(model => string.Equals(model.Ssid, wifiName, StringComparison.OrdinalIgnoreCase));

                //if there is no match then create the custom network model
                if (netModel == null)
                {
                    netModel = CreateModelFromCustomNetworkDetails(newWiFiDetail);
                }
                // DHCP is the default; it is turned off only when a TCPIP dictionary is supplied.
                netModel.DhcpEnabled = true;
                netModel.Password = newPassword;

                if (pDetails.ContainsKey(TCPIP))
                {
                    var tcpip = (Dictionary<string, string>) pDetails[TCPIP];
                    netModel.DhcpEnabled = false;
                    netModel.IpAddress = tcpip.ContainsKey(IP) ? tcpip[IP] : string.Empty;
                    netModel.SubnetMask = tcpip.ContainsKey(SUBNET) ? tcpip[SUBNET] : string.Empty;
                    netModel.Gateway = tcpip.ContainsKey(GATEWAY) ? tcpip[GATEWAY] : string.Empty;
                    // Both DNS servers are set to the gateway address, since no DNS values are
                    // read from the details.
                    netModel.DnsPrimary = netModel.Gateway;
                    netModel.DnsSecondary = netModel.Gateway;
                }

                _setupInterface.JoinNetwork(netModel, result =>
                {
                    if (result)
                    {
                        pDetails[UPDATED_WIFI] = "SUCCESS";
                    }
                    else
                    {
                        pDetails[UPDATED_WIFI] = "FAILED";
                    }

                    OnDidChangedNetworking(executionContext, pDetails, result);

                    // The join result is already recorded, so a failure to disconnect must not
                    // stop finishedJoin from being set.
                    try
                    {
                        Disconnect();
                    }
                    catch
                    {
                        //if we can't close due to error ignore the error
                    }
                    finishedJoin = true;

                });
            });

            // Polls every 3 s up to 60 times, about 180 s, then returns without a result; the
            // callback may still run later.
            while (!finishedJoin)
            {
                _log.DebugFormat("Waiting on device setup to finish before executing - iterations [{0}/{1}]", count, 60);
                if (count >= 60)
                {
                    _log.Info("Iterations reached max value, exiting");
                    return;
                }
                count++;
                System.Threading.Thread.Sleep(3000);
            }
        }

        private NetworkModel CreateModelFromCustomNetworkDetails(string newWiFiDetail)
        {
            NetworkModel netModel = new NetworkModel();

            netModel.Ssid = newWiFiDetail.Substring(0, newWiFiDetail.LastIndexOf('('));
            // Takes the text from the last '(' up to but not including the last ')', e.g.
            // "Net(WPA2-PSK)" gives "(WPA2-PSK".
            var encryptionOptions = newWiFiDetail.Substring(newWiFiDetail.LastIndexOf('('), newWiFiDetail.LastIndexOf(')') - newWiFiDetail.LastIndexOf('('));

            // "None" is checked first so an open network is never given a cipher.
            if (encryptionOptions.IndexOf("None", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                netModel.WlanAuthorization = WlanAuthorizationType.Open;
                netModel.WlanEncryption = WlanEncryptionType.None;
                netModel.Privacy = "0";
            }
            else
            {
                if (encryptionOptions.IndexOf("Wep", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    netModel.WlanAuthorization = WlanAuthorizationType.Wep;
                }
                else if (encryptionOptions.IndexOf("Wpa2", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    netModel.WlanAuthorization = WlanAuthorizationType.Wpa2;
                }
                else if (encryptionOptions.IndexOf("Wpa", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    netModel.WlanAuthorization = WlanAuthorizationType.Wpa;
                }
                else
                {
                    // -1 is cast for a tag that names no known auth type, a value outside the
                    // named members.
                    netModel.WlanAuthorization = (WlanAuthorizationType)(-1);
                }

                // A WEP tag maps to Psk encryption; a WPA or WPA2 personal tag ("WPA2PSK AES")
                // takes the AES or TKIP that it names.
                if (encryptionOptions.IndexOf("Wep", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    netModel.WlanEncryption = WlanEncryptionType.Psk;
                }
                else if (encryptionOptions.IndexOf("Aes", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    netModel.WlanEncryption = WlanEncryptionType.Aes;
                }
                else if (encryptionOptions.IndexOf("Tkip", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    netModel.WlanEncryption = WlanEncryptionType.Tkip;
                }
                else
                {
                    netModel.WlanEncryption = (WlanEncryptionType)(-1);
                }

                netModel.Privacy = "1";
            }

            return netModel;
        }

        public bool CheckForEqualSpeaker(ISpeakerDevice differentSpeaker)
        {
            var myMacAddress = _infoInterface.MacAddress;
            var otherMacAddress = differentSpeaker.MacAddress;
            var myFirmware = GetUsableFirmwareVersion(_infoInterface.FirmwareVersion);
            var otherFirmware = differentSpeaker.FullFirmwareVersion;

            if (_log.IsDebugEnabled)
            {
                _log.DebugFormat("Old Mac [{0}] - New Mac [{1}]", myMacAddress, otherMacAddress);
                _log.DebugFormat("Old Fw  [{0}] - New Fw  [{1}]", myFirmware, otherFirmware);
            }

            // Firmware matches when the other version contains this one, ignoring case, not only
            // on equality.
            if (otherFirmware.IndexOf(myFirmware, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                _log.Info("Device is same Firmware - Checking Mac");
                return SameDeviceMac(myMacAddress, otherMacAddress);
            }

            _log.Info("Device is NOT same Mac and Firmware - Returning failure state");
            return false;
        }

        /// <summary>
        /// MACs within 2 of each other count as one device, e.g. 00:11:22:33:44:55 and ...:57
        /// match. Parsing throws on a MAC that is not hex once colons are removed.
        /// </summary>
        private bool SameDeviceMac(string mac1, string mac2)
        {
            var mac1NoColons = mac1.Replace(":", "");
            var mac2NoColons = mac2.Replace(":", "");
            var mac1Long = long.Parse(mac1NoColons, System.Globalization.NumberStyles.AllowHexSpecifier);
            var mac2Long = long.Parse(mac2NoColons, System.Globalization.NumberStyles.AllowHexSpecifier);
            var macsAreSame = Math.Abs(mac1Long - mac2Long) <= 2;

            if (_log.IsDebugEnabled)
            {
                _log.DebugFormat("Mac 1 - [{0}] Mac 2 - [{1}]", mac1Long, mac2Long);
                _log.Debug(macsAreSame ? "Device has a mac address that looks to be a matching device" : "Device has a mac address that does not match device");
            }
            return macsAreSame;

        }

        private string GetUsableFirmwareVersion(string fullFirmwareVersion)
        {
            // Keeps what follows the first underscore, e.g. "ab_1.2_3" gives "1.2_3"; with no
            // underscore the input is returned whole.
            var index = fullFirmwareVersion.IndexOf("_", StringComparison.Ordinal);

            if (index != -1)
            {
                return fullFirmwareVersion.Substring(index + 1);
            }

            return fullFirmwareVersion;
        }

        private bool AllowedForDeviceName(char c)
        {
            return true;
        }

        internal IFirmwareDeviceInterface GetFirmwareInterface()
        {
            return _firmwareInterface;
        }
        
        private void ClearPairedDevices()
        {
            // Assumes an execution-context device was given; with none this throws before the
            // device list is cleared.
            _executionContextDevice.BluetoothPairedList = new List<string>();
            _pairedInterface.ClearPairedDeviceList();
        }
    }
}
