/*
 * Finds speakers that broadcast their own Wi-Fi networks by scanning the first wireless adapter
 * with the Windows Native Wifi API, and turns matching networks into SpeakerWiFiDevice objects
 * keyed by MAC address. StartScanning triggers the scans. Results come back through the
 * interface's ScanComplete or Disconnected notifications, or on Windows XP through a one-shot
 * timer that polls and then re-arms itself. Each refresh rebuilds the set of visible speakers,
 * compares it with _zepDevicesList and raises OnDeviceLost and OnDeviceFound for the differences.
 * connect stores its target in ConnectingDevice before connecting, and the later
 * ConnectionComplete notification reports the outcome through the device's mConnectToAction
 * callback; disconnect undoes the connection and clears the scanners' targets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Logger.Core;
using RenviNix.ManagedWlan;
using RenviNix.Interfaces;
using System.Runtime.InteropServices;
using RenviNix.Utils;
using System.Timers;
using System.Threading;
using System.Xml.Serialization;
using System.Xml;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace RenviNix
{
    /// <summary>
    /// Acts as the Wi-Fi side of speaker discovery; one shared object is reached through Instance,
    /// and devices call back into it through their mWireless reference.
    /// </summary>
    class SpeakerWiFiDiscovery : ISpeakerDiscovery
    {
        #region Private Properties
        /// <summary>
        /// Holds the speakers that listeners have been told about, keyed by MacAddress. An entry is
        /// added only right after OnDeviceFound fires and removed only right after OnDeviceLost
        /// fires, so the dictionary mirrors what the UI has seen.
        /// </summary>
        private Dictionary<String, ISpeakerDevice> _zepDevicesList;
        private WlanClient _WlanClient;
        /// <summary>
        /// Stays null when no adapter was found or initialization threw; IsWiFiAvailable reports
        /// exactly whether this was set.
        /// </summary>
        private WlanClient.WlanInterface _CurrWlanInterface;
        /// <summary>
        /// Guards StartScanning so a second call does not subscribe the notification handler twice;
        /// StopScanning clears it.
        /// </summary>
        private bool _ScanningStarted;
        private static SpeakerWiFiDiscovery mSingleInstance;
        /// <summary>
        /// Poll period for every XP timer tick after the first; the first tick uses the 2000 ms set
        /// in StartScanning_Xp.
        /// </summary>
        private int XpSpeakerScanIntervalMs = 30 * 1000;   // 30 secs
        private static readonly object _deviceListLocker = new Object();
        /// <summary>
        /// connect shifts the current SSID into lastConnectedSSID before recording the new one;
        /// within this class both are otherwise only read for log output.
        /// </summary>
        private String currentConnectedSSID = string.Empty;
        private String lastConnectedSSID = string.Empty;

        #endregion;

        #region Internal Properties

        /// <summary>
        /// connect hands both scanners the device's ShouldTargetDevice before connecting, and
        /// disconnect resets them to null. Neither scanner is assigned in this class, so both must
        /// be set before connect or disconnect runs.
        /// </summary>
        internal SpeakerUPnPDiscovery mLanScanner;
        internal Classes.SpeakerFrontierDiscovery mFrontierScanner;

        internal string CurrentConnectedSSID
        {
            get { return currentConnectedSSID; }
            set { currentConnectedSSID = value; }
        }

        internal string LastConnectedSSID
        {
            get { return lastConnectedSSID; }
            set { lastConnectedSSID = value; }
        }

        /// <summary>
        /// The device whose connection is in progress. connect sets it just before asking Windows
        /// to connect, and OnWlanConnectionNotification clears it after handling
        /// ConnectionComplete, so only the first matching completion is reported.
        /// </summary>
        internal SpeakerWiFiDevice ConnectingDevice
        {
            get;
            set;
        }

        #endregion

        /// <summary>
        /// Constructing opens a WLAN client at once. Instance caches one object, but because this
        /// constructor is public other objects can exist; GetBSSID and createProfile still go
        /// through Instance's interface rather than this one.
        /// </summary>
        public SpeakerWiFiDiscovery()
        {
            _ScanningStarted = false;
            _zepDevicesList = new Dictionary<String, ISpeakerDevice>();
            InitializeWiFi();
        }

        /// <summary>
        /// DynamicZepDiscovery initialization function for Wifi
        /// </summary>
        private void InitializeWiFi()
        {
            // Opens the WLAN client and chooses an adapter; any failure is turned into the "no
            // Wi-Fi" state instead of escaping the constructor.
            try
            {
                _WlanClient = new WlanClient();
                int count = _WlanClient.Interfaces.Length;
                if (count > 0)
                {
                    _log.InfoFormat("InitializeWiFi found {0} interfaces (choosing first).", count);
                    // Only the first interface is used; with several adapters the others are never
                    // scanned.
                    _CurrWlanInterface = _WlanClient.Interfaces[0];
                    _log.InfoFormat("_CurrWlanInterface InterfaceName={0}, InterfaceDescription={1}, BssType={2}",
                        _CurrWlanInterface.InterfaceName, _CurrWlanInterface.InterfaceDescription, _CurrWlanInterface.BssType.ToString());
                    _log.InfoFormat("_CurrWlanInterface InterfaceState={0}", _CurrWlanInterface.InterfaceState.ToString());
                }
                else
                {
                    _log.Info("_WlanClient.Interfaces.Length was empty.");
                }
            }
            catch (Exception ex)
            {
                // Nulling both fields lets the object stand for "no adapter": IsWiFiAvailable
                // returns false and StartScanning refuses to start.
                _WlanClient = null;
                _CurrWlanInterface = null;
                _log.Error("Exception occured in the Constructor of the InitializeWiFi method.");
                 _log.ErrorFormat("Exception {0}, Inner: {1}, Stack {2} ", ex.Message, ex.InnerException == null ? "null" : ex.InnerException.Message, ex.StackTrace);
            }
            finally
            {
                if (_CurrWlanInterface != null)
                {
                     _log.Info("Wireless adapter - FOUND");
                }
                else
                {
                     _log.Info("Wireless adapter - NOT FOUND");
                }
            }
        }

        /// <summary>
        /// Created by StartScanning_Xp and null until then, which StopScanning_Xp checks before
        /// stopping it.
        /// </summary>
        public System.Timers.Timer ScanTimer { get; set; }

        #region Event Callbacks

        /// <summary>
        /// Timer callback used for scanning on Windows XP
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ScanTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Raised by System.Timers.Timer on a thread-pool thread. Scan is called and the list
            // read straight away rather than waiting for a notification, so each tick reports
            // networks as cached at that moment. Because AutoReset is false the timer fires once
            // per Start, and the restart at the end is what keeps polling going.
            _log.Info("Windows XP ScanTimer_Elapsed");
            _CurrWlanInterface.Scan();
            GetAvailableNetworkList();

            // Reset the interval and start timer again
            ScanTimer.Interval = XpSpeakerScanIntervalMs;
            ScanTimer.Start();
        }

        /// <summary>
        /// Handler for the interface's WlanNotification event, subscribed by StartScanning. The raw
        /// notification code is read as an ACM code; codes other than the three handled here are
        /// ignored.
        /// </summary>
        public void OnWlanConnectionNotification(Wlan.WlanNotificationData notifyData)
        {
            Wlan.WlanNotificationCodeAcm acmMessage = (Wlan.WlanNotificationCodeAcm)notifyData.notificationCode;

            // A finished scan and a dropped connection both change which networks are visible, so
            // the speaker list is refreshed for either.
            if (acmMessage == Wlan.WlanNotificationCodeAcm.ScanComplete ||
                acmMessage == Wlan.WlanNotificationCodeAcm.Disconnected)
            {
                GetAvailableNetworkList();
                _log.InfoFormat("OnWlanConnectionNotification:: {0}", acmMessage);
            }
            else if (acmMessage == Wlan.WlanNotificationCodeAcm.ConnectionComplete)
            {
                _log.InfoFormat("OnWlanConnectionNotification:: {0}", acmMessage);
                // Completions on another interface, or when no connect is pending, are only logged
                // and leave ConnectingDevice untouched.
                if (notifyData.interfaceGuid == _CurrWlanInterface.InterfaceGuid && ConnectingDevice != null)
                {
                    if (ConnectingDevice.mConnectToAction != null)
                    {
                        // AP-type speakers are reached at a fixed gateway address assigned here;
                        // adhoc speakers get no address and must be found on the network by other
                        // discovery.
                        if (ConnectingDevice.ConnectionType == SpeakerConnectionType.ApConnection)
                        {
                            // ConnectioType == APConnection sets the new IP address to 192.168.10.1
                            // note that it is the gateways address not the actual speakers (192.168.10.123 for example)
                            ConnectingDevice.IPAddress = "192.168.10.1";


                            // To make loga particular to the overall connection logic, this is not  
                            // connection to the Speakers Zeppelin config AP.  That is done in WifiRegistrationConfirmCard.cs
                            _log.InfoFormat("OnWlanConnectionNotification:: Device SSID - {0}", ConnectingDevice.SSID);
                        }
                        else
                        {
                            // need to discover speaker on the network 
                            _log.Info("OnWlanConnectionNotification:: Need to discover speaker via UPnP because of adhoc");
                        }

                        // For a ConnectionComplete the payload at dataPtr is a
                        // WLAN_CONNECTION_NOTIFICATION_DATA structure, which
                        // Marshal.PtrToStructure copies into this managed struct.
                        Wlan.WlanConnectionNotificationData data;

                        // Process Received Notification
                        data = (Wlan.WlanConnectionNotificationData)Marshal.PtrToStructure(notifyData.dataPtr,
                                typeof(Wlan.WlanConnectionNotificationData));

                        // check the error type
                        _log.Info("OnWlanConnectionNotification:: Going to call to action");

                        // A reason code of 0 means success in the Native Wifi API. Success passes
                        // the device to the callback; any other code passes null, so the callback
                        // must treat null as failure.
                        if ((int)data.wlanReasonCode == 0)
                        {
                            // connection was made, so "connect succeeds"
                            ConnectingDevice.IsConnected = true;
                            ConnectingDevice.mConnectToAction(ConnectingDevice);
                        }
                        else
                        {
                            // connection failed / aborted 
                            ConnectingDevice.IsConnected = false;
                            ConnectingDevice.mConnectToAction(null);
                        }

                        _log.Info("OnWlanConnectionNotification:: Returned from calling to action " + ConnectingDevice.mConnectToAction.ToString());
                    }
                    else
                    {
                        _log.Info("OnWlanConnectionNotification:: ConnectionComplete No mConnecttoAction Present");
                    }
                    // Cleared whether or not a callback existed, so later ConnectionComplete
                    // notifications are ignored until connect sets a new device.
                    ConnectingDevice = null;
                }
                else
                {
                    _log.InfoFormat("OnWlanConnectionNotification:: ConnectionComplete - Not the correct interface {0} - {1}",
                        _CurrWlanInterface.InterfaceName, _CurrWlanInterface.InterfaceDescription);
                }
            }
        }

        /// <summary>
        /// Refreshes the tracked speakers from the adapter's cached network list. Both the
        /// notification handler and the XP timer call it. Any exception is logged and swallowed,
        /// leaving _zepDevicesList as far as the update got.
        /// </summary>
        public void GetAvailableNetworkList()
        {
            Wlan.WlanAvailableNetwork[] availableNetworkList = new Wlan.WlanAvailableNetwork[0];
            try
            {
                // The flag asks Windows to include ad hoc profiles in the list, so adhoc speaker
                // networks can appear.
                availableNetworkList = _CurrWlanInterface.GetAvailableNetworkList(Wlan.WlanGetAvailableNetworkFlags.IncludeAllAdhocProfiles);
                _log.InfoFormat("GetAvailableNetworkList:: Network Count:={0}", availableNetworkList.Length);

                // Keyed by MacAddress like _zepDevicesList, so the two sets can be compared by key
                // alone.
                Dictionary<string, ISpeakerDevice> wifiDevicesList = new Dictionary<string, ISpeakerDevice>();
                for (int x = 0; x < availableNetworkList.Length; x++)
                {
                    // CreateSpeakerDevice returns null both for networks that are not speakers and
                    // after its own errors; those networks are simply skipped.
                    SpeakerWiFiDevice speakerDevice = CreateSpeakerDevice(availableNetworkList[x]);
                    if (speakerDevice != null)
                    {
                        _log.InfoFormat("GetAvailableNetworkList:: Found speaker - {0}", speakerDevice.Name);
                        ISpeakerDevice foundDevice;

                        // On Windows 7 and XP there can be multiple network endpoints with the same name, so only return the first entry in the wlan available networks list
                        if (!wifiDevicesList.TryGetValue(speakerDevice.MacAddress, out foundDevice))
                        {
                            wifiDevicesList.Add(speakerDevice.MacAddress, speakerDevice);
                        }
                    }
                }

                // BA-542 Dynamic Zeppelin Discovery : Should fire the message DeviceList has NO items
                if (wifiDevicesList.Count == 0)
                {
                    _log.Info("GetAvailableNetworkList:: Found zero items, as there are zero items returning");
                }
                // Only key sets are compared. A speaker whose SSID or other details changed under
                // the same MAC counts as unchanged and keeps its old object.
                if (IsSpeakerDictionariesEqual(_zepDevicesList, wifiDevicesList))
                {
                    _log.Info("GetAvailableNetworkList:: No device has added or removed, so no need to fire any event");
                }
                else
                {
                    // Keys in the old list but missing from the new scan. Example: old {A, B} and
                    // new {B, C} give lost [A]; the found list is computed after A is removed and
                    // gives [C].
                    List<String> removedSpeakerMacs = SubstractSpeakerDictionaries(_zepDevicesList, wifiDevicesList);
                    // fire the device lost event to UI 
                    if (removedSpeakerMacs.Count > 0)
                    {
                        // Removal happens only inside this handler check, so entries leave
                        // _zepDevicesList only when something is listening to OnDeviceLost.
                        if (OnDeviceLost != null)
                        {
                            String[] macs = removedSpeakerMacs.ToArray();
                            for (int i = 0; i < macs.Length; i++)
                            {
                                SpeakerDevice device = (SpeakerDevice)_zepDevicesList[macs[i]];
                                // A device with _InSetDetail set is neither disconnected nor
                                // reported, and it stays in _zepDevicesList, so it is tested again
                                // on the next refresh.
                                if (!device._InSetDetail)
                                {
                                    device.Disconnect();
                                    // Disconnect runs before the event, so listeners receive a
                                    // device that has already been disconnected.
                                    OnDeviceLost(device);
                                    _log.InfoFormat("GetAvailableNetworkList:: Device has been lost {0}", device.Name);
                                    _zepDevicesList.Remove(macs[i]);
                                }
                            }
                        }
                    }

                    // fire the device discovered event to UI.
                    removedSpeakerMacs = SubstractSpeakerDictionaries(wifiDevicesList, _zepDevicesList);
                    // Recomputed after the removals, as keys in the new scan missing from the
                    // updated list. Devices kept because of _InSetDetail are absent from the new
                    // scan, so they cannot show up here.
                    if (removedSpeakerMacs.Count > 0)
                    {
                        if (OnDeviceFound != null)
                        {
                            String[] macs = removedSpeakerMacs.ToArray();
                            for (int i = 0; i < macs.Length; i++)
                            {
                                ISpeakerDevice device = wifiDevicesList[macs[i]];
                                OnDeviceFound(device);
                                // The object from this scan becomes the tracked instance for that
                                // MAC, and it is the one later passed to OnDeviceLost.
                                _zepDevicesList.Add(macs[i], device);
                                _log.InfoFormat("GetAvailableNetworkList:: Device has been found {0}", device.Name);
                            }
                        }
                    }
                }
                wifiDevicesList.Clear();
            }
            catch (Exception e)
            {
                _log.Error("Exception occured in GetWiFiNetworksList");
                _log.Error("Exception Msg:" + e.Message);
                _log.Error("Stack Trace: " + e.StackTrace);
            }
        }

        /// <summary>
        /// Returns the keys of A that are absent from B, in A's enumeration order. Neither
        /// dictionary is modified, so callers may change A while walking the result.
        /// </summary>
        private List<String> SubstractSpeakerDictionaries(Dictionary<string, ISpeakerDevice> A, Dictionary<string, ISpeakerDevice> B)
        {
            List<String> MacsToRemove = new List<string>();
            foreach (String key in A.Keys)
            {
                if (!B.ContainsKey(key))
                {
                    MacsToRemove.Add(key);
                }
            }
            return MacsToRemove;
        }

        /// <summary>
        /// Checks whether two given network list dictionaries are equal or not
        /// </summary>
        /// <param name="A">First Dictionary</param>
        /// <param name="B">Second Dictionary</param>
        /// <returns>true if both are equal, false otherwise</returns>
        private bool IsSpeakerDictionariesEqual(Dictionary<String, ISpeakerDevice> A, Dictionary<String, ISpeakerDevice> B)
        {
            if (A == null && B == null) return true; // If both are null, then considered as equal
            if (A == null || B == null) return false; // If any one is null (but not both), then they are not equal which we have to already checked above
            if (A.Keys.Count != B.Keys.Count) return false; //If the no. of items are not matching, then they are not equal

            bool AreEqual = true;

            // Only keys are checked and device values are ignored; for example {A: x} and {A: y}
            // count as equal.
            foreach (String key in A.Keys)
            {
                if (!B.ContainsKey(key))
                {
                    AreEqual = false;
                    break;
                }
            }
            if (AreEqual) //If AreEqual is still true, then needs to check for items vice-versa
            {
                foreach (String key in B.Keys)
                {
                    if (!A.ContainsKey(key))
                    {
                        AreEqual = false;
                        break;
                    }
                }
            }
            return AreEqual;
        }

        /// <summary>
        /// Return the String object for the SSID data in WLAN network list
        /// </summary>
        /// <param name="ssid">ssid data in WLAN network</param>
        /// <returns>String object of the SSID data</returns>
        public static string GetStringForSSID(Wlan.Dot11Ssid ssid)
        {
            // Decodes only the first SSIDLength bytes of the fixed SSID buffer. ASCII decoding
            // turns every byte above 0x7F into '?', so such SSIDs are compared in that altered
            // form.
            return Encoding.ASCII.GetString(ssid.SSID, 0, (int)ssid.SSIDLength);
        }
        /// <summary>
        /// Function to create the SpeakerWiFiDevice from WiFi Device obtained from Native WlanAvailableNetworkList
        /// Note :  Here adding devices, if Speakers are in BlueTooth setup mode
        ///         If BlueToooth setup patch has modified the MacId
        /// </summary>
        /// <param name="wifiDev">WLAN Device found when Wireless Scanning using NativeWifi</param>
        /// <returns>A Pointer to SpeakerWiFiDevice</returns>

        private SpeakerWiFiDevice CreateSpeakerDevice(Wlan.WlanAvailableNetwork wifiDev)
        {
            // Stays null for non-speakers and for any exception, which the caller treats as "skip
            // this network".
            SpeakerWiFiDevice pDevice = null;
            try
            {
                string ssidString = GetStringForSSID(wifiDev.dot11Ssid);
                bool isSpeaker;
                SpeakerConnectionType connectionType;
                string macAddress = null;
                string bssid;
                try
                {
                    // The result is upper-cased so the prefix test below matches. If the BSS list
                    // is empty this is an empty string, which fails the prefix test and leaves
                    // only the adhoc rule to classify the network.
                    bssid = GetBSSID(wifiDev).ToUpper();
                }
                catch
                {
                    // Reached when the BSS list cannot be read. A MAC-like BSSID is then built
                    // from the SSID so that setup-mode speakers are still recognised.
                    _log.Info("CreateSpeakerDevice:: Inside catch block, evaluating Regex");
                    // Unanchored, so it can match anywhere in the SSID: an optional prefix, 2 to
                    // 13 alphanumerics, "_Setup_", then 5 or 6 hex digits; for example
                    // "Abc_Setup_1A2B3C" matches.
                    Regex rgx = new Regex(@"(Zeppelin_)?[a-zA-Z0-9]{2,13}_Setup_[a-fA-F0-9]{5,6}");
                    if (rgx.IsMatch(ssidString))
                    {
                        _log.Info("CreateSpeakerDevice:: Match");
                        string manufacturerId;

                        // prepend with random digits
                        if (ssidString.IndexOf("Zeppelin_Air") == 0)
                        {
                            Random rnd = new Random();
                            manufacturerId = string.Format("{0}{1}:{2}{3}:{4}{5}:", rnd.Next(9), rnd.Next(9), rnd.Next(9), rnd.Next(9), rnd.Next(9), rnd.Next(9));
                        }
                        else
                        {
                            // else continue to use the EC:66:D1 address space (sufficient to allow bluetooth patch for sine/llamas to function) 
                            manufacturerId = "EC:66:D1";
                        }

                        // The last six characters hold either 6 hex digits or an underscore
                        // followed by 5. Any match is at least 14 characters long, so the
                        // Substring cannot go out of range.
                        string end = ssidString.Substring(ssidString.Length - 6);
                        // Example: an SSID ending "_1A2B3" gives octets "01", "A2", "B3" after the
                        // leading part; one ending "1A2B3C" gives "1A", "2B", "3C".
                        if (end[0] == '_')
                            bssid = string.Format("{0}:0{1}:{2}:{3}", manufacturerId, end[1], end.Substring(2, 2), end.Substring(4, 2));
                        else
                            bssid = string.Format("{0}:{1}:{2}:{3}", manufacturerId, end.Substring(0, 2), end.Substring(2, 2), end.Substring(4, 2));
                        _log.InfoFormat("CreateSpeakerDevice:: GetBSSID caught exception for {0} faking as MacId {1}", ssidString, bssid);
                    }
                    else
                    {
                        _log.InfoFormat("CreateSpeakerDevice:: GetBSSID caught exception for {0} NOT A SPEAKER", ssidString);
                        // A fixed placeholder that lacks the speaker prefix, so this network can
                        // still count as a speaker only through the adhoc rule below.
                        bssid = "99:66:d1:08:00:00";
                    }
                }

                // This check is for both "Infrastructure" and "ApAcess" modes
                // SSID = "Zeppelin_XXXXXX", where "XXXXXX" = Last three HEX bytes of the MAC Address
                // BSSID = "MAC Address" (Infrastructure mode)
                // BSSID = "EC:66:D1:xx:xx:xx" (ApAcess mode)
                if (bssid.IndexOf("EC:66:D1") == 0)
                {
                    // A BSSID with the speaker prefix, whether real or built in the catch above,
                    // marks an AP-mode speaker; its MAC is the colon-separated BSSID itself.
                    isSpeaker = true;
                    connectionType = SpeakerConnectionType.ApConnection;
                    macAddress = bssid;
                }
                else if (wifiDev.dot11BssType == Wlan.Dot11BssType.Independent &&
                    ssidString.IndexOf("Zeppelin_Air_Setup_") == 0)
                {
                    // Every Independent Network found as a Zeppelin is 'registered'. However, this may
                    // have unintended consequences as now any wireless network broadcasting 'Zeppelin_Air_Setup_'
                    // will be presented in the registration list. To mitigate, we have modified the conditional above
                    // to only include wireless networks from the 'Zeppelin (Air) range.
                    isSpeaker = true;
                    // Adhoc speakers need both an independent BSS type and the setup SSID prefix.
                    // Their MAC is built without colons, unlike the AP path.
                    connectionType = SpeakerConnectionType.AdhocConnection;

                    // BSSID = "MAC Address" = Last six bytes of the SSID, prefixed with string "EC66D10", or "EC66D1" - depending on the format of the SSID
                    int selectSubStringLength;
                    // Example: an SSID ending "_1a2b3" takes 5 characters and the prefix padded
                    // with "0", giving prefix+"01A2B3"; one ending "1a2b3c" gives prefix+"1A2B3C".
                    // Either way the result is 12 hex digits.
                    if (ssidString.Substring(ssidString.Length - 6, 1).IndexOf("_") == 0)
                    {
                        selectSubStringLength = 5;
                        macAddress = "EC66D10";
                    }
                    else
                    {
                        selectSubStringLength = 6;
                        macAddress = "EC66D1";
                    }
                    macAddress = macAddress + ssidString.Substring(ssidString.Length - selectSubStringLength).ToUpper();
                }
                else
                {
                    isSpeaker = false;
                    connectionType = SpeakerConnectionType.UnknownConnection;

                    // typically we are not interested in non B&W devices
                    if (ssidString.Contains("_Setup_"))
                    {
                        _log.InfoFormat("Ignored SSID {0} - {1}", ssidString, bssid);
                    }
                }

                // we are only interested in SpeakerWiFiDevices
                if (isSpeaker)
                {
                    pDevice = new SpeakerWiFiDevice();
                    pDevice.SSID = ssidString;
                    pDevice.Name = ssidString;
                    pDevice.MacAddress = macAddress;
                    pDevice.BSSID = bssid;
                    // The BSSID becomes the unique identifier, while MacAddress is the key for the
                    // device lists; for adhoc speakers the two differ in form.
                    pDevice.UniqueDeviceIdentifier = bssid;   //same as BSSID
                    pDevice.ConnectionType = connectionType;
                    // Gives the device a reference back to this discovery object so it can reach
                    // connect and disconnect.
                    pDevice.mWireless = this;

                    // A fixed marker text in the SSID flags the device as needing recovery.
                    if (ssidString.Contains("Zeppelin Wireless Repair"))
                    {
                        pDevice.RecoveryNeeded = true;
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error("CreateSpeakerDevice:: Exception occured in CreateSpeakerDevice while creating speakerDevice object from WiFi Device, so ignoring the device\n " + e.ToString());
                pDevice = null;
            }

            return pDevice;
        }

        /// <summary>
        /// Returns the BSSID string for the SSID corresponding to the WLAN networks
        /// </summary>
        /// <param name="wifiDev">network for which BSSID to be obtained</param>
        /// <returns>BSSID string</returns>
        private string GetBSSID(Wlan.WlanAvailableNetwork wifiDev)
        {
            // Formats the first BSS entry's BSSID as lower-case hex pairs joined by colons; for
            // example bytes 0x0A, 0x1B, … give "0a:1b:…". An empty BSS list returns "". The list
            // is read through Instance's interface.
            string bssidDisplayString = "";
            Wlan.WlanBssEntry[] bssList = Instance._CurrWlanInterface.GetNetworkBssList(wifiDev.dot11Ssid, wifiDev.dot11BssType, wifiDev.securityEnabled);
            for (int i = 0; i < bssList.Length; i++)
            {
                // we are only interested in the first BSS , so get out after that
                byte index = 0;
                byte[] macBytes = bssList[i].dot11Bssid;
                // Length + 5 slots: for a 6-byte BSSID that is 6 hex pairs plus 5 separators, 11
                // entries. Colons follow only the first five bytes, so there is no trailing one.
                string[] macAddressArray = new string[macBytes.Length + 5];
                for (int j = 0; j < macBytes.Length; j++)
                {
                    macAddressArray[index++] = macBytes[j].ToString("x2");
                    if (j < 5)
                    {
                        macAddressArray[index++] = ":";
                    }
                }
                bssidDisplayString = String.Join("", macAddressArray);
                // The joined string is non-empty whenever the entry has bytes, so in practice the
                // loop stops after the first BSS entry.
                if (!String.IsNullOrEmpty(bssidDisplayString))
                {
                    break;
                }
            }
            return bssidDisplayString;
        }

        /// <summary>
        /// Flag to know whether adapter is there or not.
        /// </summary>   
        public bool IsWiFiAvailable
        {
            get
            {
                // True exactly when InitializeWiFi selected an interface and no exception cleared
                // it.
                if (_CurrWlanInterface != null)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Returns the interface being used for Wifi speaker discovery (if wifi present).
        /// </summary>
        public WlanClient.WlanInterface WlanInterfaceInUse
        {
            get
            {
                // Null when no adapter exists; connect, createProfile and deleteProfile call
                // through this property.
                return _CurrWlanInterface;
            }
        }

        /// <summary>
        /// Storing the Singleton Instance
        /// </summary>
        public static SpeakerWiFiDiscovery Instance
        {
            get
            {
                // The object is created on first access, and creating it also opens the WLAN
                // client and chooses the adapter.
                if (mSingleInstance == null)
                {
                    mSingleInstance = new SpeakerWiFiDiscovery();
                }
                return mSingleInstance;
            }
        }
        #endregion

        /// <summary>
        /// Returns false only when there is no adapter. It returns true when scanning has already
        /// started, and true on newer systems even if Scan throws, because results arrive later
        /// through notifications anyway.
        /// </summary>
        public bool StartScanning()
        {
            if (IsWiFiAvailable == false)
            {
                _log.Info("StartScanning:: - No wifi available");
                return false;
            }

            if (_ScanningStarted)
            {
                _log.Info("StartScanning:: - Scanning is already Started");
                return true;
            }

            _ScanningStarted = true;
            _log.Info("StartScanning:: - Registered for wlanNotifications");
            // Subscribed on every OS, XP included, so that ConnectionComplete notifications still
            // reach connect's pending device.
            _CurrWlanInterface.WlanNotification += new WlanClient.WlanInterface.WlanNotificationEventHandler(OnWlanConnectionNotification);

            bool returnValue;
            if (OsVersion.Instance.IsXp)
            {
                returnValue = StartScanning_Xp();
            }
            else
            {
                try
                {
                    // Scan only requests a scan; the list is read when the ScanComplete
                    // notification arrives in OnWlanConnectionNotification.
                    _CurrWlanInterface.Scan();
                }
                catch (Exception ex)
                {
                    _log.Error(ex);
                }
                returnValue = true;
            }

            _log.InfoFormat("StartScanning:: - Result = {0}", returnValue);
            return returnValue;
        }

        public bool StartScanning_Xp()
        {
            _log.Info("StartScanning:: Windows XP found - starting timer to read Scan(), Interval = " + XpSpeakerScanIntervalMs.ToString());
            ScanTimer = new System.Timers.Timer();
            ScanTimer.Interval = 2000;
            // One tick per Start; ScanTimer_Elapsed restarts the timer at its end, so ticks never
            // overlap.
            ScanTimer.AutoReset = false;
            ScanTimer.Elapsed += new ElapsedEventHandler(ScanTimer_Elapsed);
            ScanTimer.Start();

            return true;
        }

        /// <summary>
        /// The callback is invoked synchronously with this object before returning, even when no
        /// adapter exists.
        /// </summary>
        public void StopScanning(Action<ISpeakerDiscovery> stopScanningCallBack)
        {
            _ScanningStarted = false;

            if (OsVersion.Instance.IsXp)
            {
                StopScanning_Xp();
            }
            else if (_CurrWlanInterface != null)
            {
                _log.Info("StopScanning - un-registered for wlanNotifications");
                // Removing a newly created delegate works because delegates compare equal by
                // target and method.
                _CurrWlanInterface.WlanNotification -= new WlanClient.WlanInterface.WlanNotificationEventHandler(OnWlanConnectionNotification);
            }

            stopScanningCallBack(this);
        }

        /// <summary>
        /// Stops the pending tick and detaches the handler, so a later Start on this timer raises
        /// nothing here.
        /// </summary>
        public void StopScanning_Xp()
        {
            _log.Info("StopScanning_XP - stopping timer");
            if (ScanTimer != null)
            {
                ScanTimer.Stop();
                ScanTimer.Elapsed -= new ElapsedEventHandler(ScanTimer_Elapsed);
            }
        }

        /// <summary>
        /// Used on XP by connect, which then connects by profile name. The SSID fills both the
        /// profile name and the SSID element, so the name connect passes matches. ESS is used for
        /// infrastructure and IBSS for adhoc; manual mode with autoSwitch off keeps Windows from
        /// joining or leaving the network on its own.
        /// </summary>
        internal void createProfile(string pSSID, bool pIsInfrastructure)
        {
            // Create an XML profile for an open network.
            string Xml = string.Format(
@"<?xml version='1.0' encoding='US-ASCII'?>
<WLANProfile xmlns='http://www.microsoft.com/networking/WLAN/profile/v1'>
    <name>{0}</name>
    <SSIDConfig>
        <SSID>
            <name>{0}</name>
        </SSID>
    </SSIDConfig>
    <connectionType>{1}</connectionType>
    <connectionMode>manual</connectionMode>
    <autoSwitch>false</autoSwitch>
    <MSM>
        <security>
            <authEncryption>
                <authentication>open</authentication>
                <encryption>none</encryption>
            </authEncryption>
        </security>
    </MSM>
</WLANProfile>",
        pSSID, pIsInfrastructure ? "ESS" : "IBSS");

            // Set the profile for all users
            Wlan.WlanReasonCode Result = SpeakerWiFiDiscovery.Instance.WlanInterfaceInUse.SetProfile(Wlan.WlanProfileFlags.AllUser, Xml, true);

            // The result is only logged; a rejected profile shows up later as a failed connection.
            _log.InfoFormat("Inside createProfile for {0}, result={1}", pSSID, Result);
        }

        /// <summary>
        /// arg must be a SpeakerWiFiDevice, or the cast throws before any state changes. The
        /// outcome is reported through the ConnectionComplete notification, not through a return
        /// value.
        /// </summary>
        internal void connect(object arg)
        {
            SpeakerWiFiDevice device = (SpeakerWiFiDevice)arg;
            _log.Info("Inside SpeakerWiFiDevice_ConnectToZeppelinBkgThread. SSID = " + device.SSID);

            Wlan.Dot11Ssid ssid = new Wlan.Dot11Ssid();
            // 32 bytes is the largest SSID length. An SSID longer than 32 ASCII characters makes
            // CopyTo throw, and that happens before the try. For ASCII the character count equals
            // the byte count, which is what SSIDLength needs.
            ssid.SSID = new byte[32];
            Encoding.ASCII.GetBytes(device.SSID).CopyTo(ssid.SSID, 0);
            ssid.SSIDLength = (uint)device.SSID.Length;

            // Recorded before the attempt, so CurrentConnectedSSID names the target even if the
            // connection fails.
            LastConnectedSSID = CurrentConnectedSSID;
            CurrentConnectedSSID = device.SSID;
            bool ConnectSuccess = false;
            try
            {
                // depending on the device type, the connection type will be different 
                bool isInfrastructure = (device.ConnectionType == SpeakerConnectionType.ApConnection);
                Wlan.Dot11BssType bssType;
                Wlan.WlanConnectionFlags zepConnectionFlag;
                if (device.ConnectionType == SpeakerConnectionType.ApConnection)
                {
                    bssType = Wlan.Dot11BssType.Infrastructure;
                    // Infrastructure connects need no flags. For adhoc, AdhocJoinOnly makes
                    // Windows join an existing network instead of creating a new one with that
                    // name.
                    zepConnectionFlag = 0;
                }
                else
                {
                    bssType = Wlan.Dot11BssType.Independent;
                    zepConnectionFlag = Wlan.WlanConnectionFlags.AdhocJoinOnly;
                }
                // For windows 7 adhoc connection a side effect was we were getting the appearance of the speaker appearing on the lan.
                // However this has now been fixed within Zep.  

                // Set up the preconditions for the lan scanner discovering the device on a connect.
                _log.Info("in try, at ShouldTargetDevice = ShouldTargetDevice");
                // Set before the connection starts because the completion notification can arrive
                // on another thread while ConnectSynchronously waits; the scanners and
                // ConnectingDevice must already be ready by then.
                mLanScanner.ShouldTargetDevice = device.ShouldTargetDevice;
                mFrontierScanner.ShouldTargetDevice = device.ShouldTargetDevice;
                ConnectingDevice = device;

                _log.Info("in try, at Checking OS");
                // Initiate the connection and set the result as a flag
                if (OsVersion.Instance.IsXp)
                {
                    // create an XML profile as Windows XP doesn't support discovery unsecure
                    createProfile(device.SSID, isInfrastructure);
                    // XP connects through the profile created just above, by name, waiting up to
                    // 30000 ms.
                    ConnectSuccess = SpeakerWiFiDiscovery.Instance.WlanInterfaceInUse.ConnectSynchronously(Wlan.WlanConnectionMode.Profile, bssType,
                            device.SSID, 30000);
                }
                else
                {
                    // Newer systems connect in DiscoveryUnsecure mode to the open network without
                    // a stored profile, using the SSID structure built above.
                    ConnectSuccess = SpeakerWiFiDiscovery.Instance.WlanInterfaceInUse.ConnectSynchronously(Wlan.WlanConnectionMode.DiscoveryUnsecure, bssType,
                            ssid, zepConnectionFlag, 30000);
                }

                // ConnectSuccess is only logged; callers learn the result through
                // mConnectToAction.
                _log.InfoFormat("ConnectSynchronously ({3}) - SID {0}, BSSID {1}, ConnectionType {2}", device.SSID, device.BSSID, device.ConnectionType.ToString(), ConnectSuccess);
            }
            catch (Exception e)
            {
                _log.ErrorFormat("Failed to connect to the speaker Device.");
                _log.ErrorFormat("\tSource:" + e.Source);
                _log.ErrorFormat("\tTarget:" + e.TargetSite);
                _log.ErrorFormat("\tMsg:" + e.Message);
                _log.Error("\t------:Stack Trace:------");
                _log.Error(e.StackTrace);
                _log.Error("\t------:End of Stack Trace:------");
            }
            _log.Info("Inside SpeakerWiFiDevice_ConnectToZeppelinBkgThread:: Returned Status:" + ConnectSuccess.ToString());
        }

        /// <summary>
        /// Removes the profile that createProfile added; disconnect calls it on XP.
        /// </summary>
        internal void deleteProfile(string pSSID)
        {
            SpeakerWiFiDiscovery.Instance.WlanInterfaceInUse.DeleteProfile(pSSID);
            _log.InfoFormat("Inside deleteProfile for {0}", pSSID);
        }

        /// <summary>
        /// Disconnects only when the current connection's profile name equals the speaker SSID, so
        /// another network the adapter has joined is left alone. On XP the profile is deleted
        /// either way.
        /// </summary>
        internal void disconnect(SpeakerWiFiDevice pDevice)
        {
            try
            {
                if (_CurrWlanInterface.CurrentConnection.profileName == pDevice.SSID)
                {
                    _log.InfoFormat("Wireless Disconnect - Disconnecting Speaker SSID {0}, CurrentConnectedSSID {1}, LastConnectedSSID {2}",
                        pDevice.SSID, CurrentConnectedSSID, LastConnectedSSID);
                    _CurrWlanInterface.Disconnect();
                }
                else
                {
                    _log.InfoFormat("Wireless Disconnect - not connected to speaker - Speaker SSID {0}, current profile {1}, CurrentConnectedSSID {2}, LastConnectedSSID {3}",
                        pDevice.SSID, _CurrWlanInterface.CurrentConnection.profileName, CurrentConnectedSSID, LastConnectedSSID);
                }
                if (OsVersion.Instance.IsXp)
                {
                    deleteProfile(pDevice.SSID);
                }
            }
            catch (Exception e)
            {
                _log.Error("Failed to Disconnect from the Speaker Device.");
                _log.ErrorFormat("CurrentConnectedSSID {0}, LastConnectedSSID {1}",
                    CurrentConnectedSSID, LastConnectedSSID);
                _log.Error("\tSource:" + e.Source);
                _log.Error("\tTarget:" + e.TargetSite);
                _log.Error("\tMsg:" + e.Message);
                _log.Error("\t------:Stack Trace:------");
                _log.Error(e.StackTrace);
                _log.Error("\t------:End of Stack Trace:------");
            }
            finally
            {
                // Runs even after an exception, so the scanners stop targeting this device
                // whatever happened above.
                mLanScanner.ShouldTargetDevice = null;
                mFrontierScanner.ShouldTargetDevice = null;
            }
        }

        /// <summary>
        /// Both events are raised from GetAvailableNetworkList, so they run on whichever thread
        /// delivered the notification or timer tick.
        /// </summary>
        public event deviceStateChange OnDeviceFound;
        public event deviceStateChange OnDeviceLost;
        /// <summary>
        /// Field initializers run before the constructor body, so _log is ready when the
        /// constructor calls InitializeWiFi.
        /// </summary>
        private readonly ILog _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        public void CreateTestDevice()
        {
        }
    }
}
