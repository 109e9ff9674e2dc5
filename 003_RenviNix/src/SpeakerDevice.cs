/*
 * Models one network speaker reached over HTTP at its IPAddress: it reads the device's status and
 * scan XML pages, pushes name and Wi-Fi/TCP-IP settings, and uploads firmware, reporting outcomes
 * through delegates and callback interfaces. Most public operations forward to an internal
 * delegate field that the constructor points at a Default... method, so other code can swap
 * behaviour per instance. Setting IPAddress rebuilds the HTTP socket and the status,
 * firmware-status and firmware-prepare URIs, so an address must be assigned before any network
 * call. Long operations run on the thread pool through delegate BeginInvoke: SetDetails races its
 * work against WatchTimerValue seconds, and a firmware update moves from admin mode to bootloader
 * mode, then upload, then progress polling. A scan cache keyed by raw scan lines is shared by the
 * SSID getter, status parsing, scan listing and the Wi-Fi setter.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.ComponentModel;
using Logger.Core;
using System.Xml;
using System.Threading;
using RenviNix.Interfaces;
using RenviNix.Utils;
using System.Reflection;
using System.Configuration;
using System.Diagnostics;
using System.Xml.Serialization;
using System.Text.RegularExpressions;
using System.Text;
using DeviceLibrary.Core;
using DeviceLibrary.Win;
using DeviceLibrary.Common;

namespace RenviNix
{
    /// <summary>
    /// Besides the interface members, it keeps cached device state in private fields near the end
    /// of the class, and it raises PropertyChanged for some of that state.
    /// </summary>
    internal class SpeakerDevice : ISpeakerDevice, IDisposable, INotifyPropertyChanged
    {
        /// <summary>
        /// Keys that callers put in the SetDetails dictionary; every value must be a string except
        /// the TCPIP entry.
        /// </summary>
        protected const string NEW_NAME = "NEW_Name";
        protected const string WIFI_SSID = "WIFI_SSID";
        protected const string WIFI_PASS = "WIFI_PASS";
        /// <summary>
        /// The TCPIP value must be exactly a Dictionary&lt;string, string&gt;, and its IP, SUBNET
        /// and GATEWAY keys give the static address settings.
        /// </summary>
        protected const string TCPIP = "TCPIP";
        protected const string IP = "IP";
        protected const string SUBNET = "SUBNET";
        protected const string GATEWAY = "GATEWAY";
        /// <summary>
        /// Page names that GetSpeakerXml fetches under the "/1000/" path.
        /// </summary>
        protected const string STATUSASP = "status.asp";
        protected const string SCANASP = "scan.asp";

        /// <summary>
        /// Result keys that SetDetailsAsync writes back into the caller's dictionary, with the
        /// value "SUCCESS", "FAILED" or "ERROR".
        /// </summary>
        protected const string UPDATED_NAME = "Updated_Name";
        protected const string UPDATED_WIFI = "Updated_Wifi";

        /// <summary>
        /// Set to true after a SetDetails run is queued, and set back to false when that run
        /// finishes or times out.
        /// </summary>
        internal bool _InSetDetail = false;
        /// <summary>
        /// Holds the callback of the latest GetWirelessScans call; a second call before the first
        /// completes replaces it, so only the newer callback is invoked.
        /// </summary>
        private Action<List<string>> getWirelessScansAction;
        /// <summary>
        /// Holds the result callback of the latest SetDetails call; both the timeout path and the
        /// completion path invoke it.
        /// </summary>
        private SetDetailsAction setDetailsAction;

        /// <summary>
        /// The socket that SetDeviceName and SetWiFiDetails send through; SetDeviceURIs and each
        /// status read replace it.
        /// </summary>
        private HttpSocket _DeviceSocketConnection = null;
        private string _UniqueDeviceIdentifier;

        internal SpeakerDevice()
        {
            // Recorded in UTC so instances can be compared regardless of the local time zone.
            this.CreatedDateTime = DateTime.UtcNow;

            // Each overridable behaviour starts at its Default implementation; code in the same
            // assembly may reassign these fields later to change how one instance behaves.
            GetWirelessScansAction = new Action<Action<List<string>>>(DefaultGetWirelessScans);
            UpdateFromDeviceXmlAction = new Action<bool>(DefaultUpdateDeviceDetailsFromStatusXmlCall);
            this.SetDetailsOverwriteAction = new Action<Dictionary<string, object>, SetDetailsAction, ISettingsProgressCallback>(DefaultSetDetails);
            this.CheckForEqualSpeakerFunc = new Func<ISpeakerDevice, bool>(DefaultCheckForEqualSpeaker);
            this.SignalFunc = new Func<SpeakerWirelessStrengthType>(DefaultSignal);
            this.IsAlreadySetupFunc = new Func<bool>(DefaultIsAlreadySetup);
            // By default no firmware driver is supplied and clearing the Bluetooth list does
            // nothing.
            this.GetFirmwareDriverFunc = new Func<IFirmwareDriver>(() => null);
            this.ClearBluetoothPairedListAction = new Action(() => { return; });
            this.AllowedForDeviceNameDefaultFunc = new Func<char, bool>(DefaultAllowedForDeviceName);
        }

        public DateTime CreatedDateTime { get; set; }

        /// <summary>
        /// Method to get and set all details from passed speakerDevice , this is an overload method for UpdateFromDeviceXmlAction to replace the recovered speaker to existing device
        ///  as the recovered speaker doesnt have the device name, wireless signal on status.asp , also the 
        /// </summary>
        /// <param name="speakerDevice"></param>
        public void UpdateDeviceDetailsFromDevice(SpeakerDevice speakerDevice)
        {
            // The Name setter raises PropertyChanged only when the value changes, whereas _Signal
            // and _hostFirmwareVersion are written to their fields directly and raise nothing.
            // IPAddress and SerialNo are not copied, so this instance keeps its own socket and
            // URIs.
            Name = speakerDevice.Name;
            _Signal = speakerDevice._Signal;
            MacAddress = speakerDevice.MacAddress;
            SubnetAddress = speakerDevice.SubnetAddress;
            GatewayAddress = speakerDevice.GatewayAddress;
            DNS1Address = speakerDevice.DNS1Address;
            DNS2Address = speakerDevice.DNS2Address;
            Encryption = speakerDevice.Encryption;
            IsDHCP = speakerDevice.IsDHCP;
            _hostFirmwareVersion = speakerDevice.HostFirmwareVersion;
            SSID = speakerDevice.SSID;
        }

        internal HttpSocket DeviceSocketConnection 
        {
            get
            {
                return this._DeviceSocketConnection;
            }
            set
            {
                this._DeviceSocketConnection = value;
            }
        }

        internal virtual string UniqueDeviceIdentifier 
        {
            get
            {
                return this._UniqueDeviceIdentifier;
            }
            set
            {
                this._UniqueDeviceIdentifier = value;
            }
        }

        internal String NewFirmwareURL
        {
            get
            {
                return this._NewFirmwareURL;
            }
            set
            {
                // PropertyChanged is raised only on a real change, so assigning the same URL twice
                // notifies once.
                if (value != _NewFirmwareURL)
                {
                    _NewFirmwareURL = value;
                    NotifyPropertyChanged("NewFirmwareURL");
                }
            }
        }

        internal String HostFirmwareVersion
        {
            get
            {
                return this._hostFirmwareVersion;
            }
            set
            {
                this._hostFirmwareVersion = value;
            }
        }

        public Interop.UPNPlib.UPnPDevice UpnpDevice
        {
            get { return _upnpDevice; }
            // Unlike Name, this setter raises "UPnPDevice" on every assignment, even when the
            // value is the same.
            set 
            { 
                _upnpDevice = value;
                NotifyPropertyChanged("UPnPDevice"); 
            }
        }
        
        /// <summary>
        /// Holds the callback passed to the latest SetDetails call; the On... invocators read it,
        /// so a new call redirects events from an earlier run that is still in progress.
        /// </summary>
        private ISettingsProgressCallback SettingsProgressCallback { get; set; }

        public bool IsConnected
        {
            get { return this._IsConnected; }
            // Listeners receive "Connected" or "Disconnected" as the property name, not
            // "IsConnected". Disconnect() writes the field directly, so it raises neither.
            set
            {
                this._IsConnected = value;
                if (value == true)
                {
                    NotifyPropertyChanged("Connected");
                }
                else
                {
                    NotifyPropertyChanged("Disconnected");
                }
            }
        }

        public virtual bool IsAlreadySetup    // to keep track if this is a new device or already updated once.
        {
            get 
            {
                // Delegates to IsAlreadySetupFunc, which DefaultIsAlreadySetup answers unless it
                // has been reassigned.
                return IsAlreadySetupFunc.Invoke();
            }
        }

        private bool DefaultIsAlreadySetup()
        {
            //a speaker set up is detected only if its connection is using wireless and the device name is identical without the 6 digit mac suffix
            bool ret = false;
            // The name test is skipped on a wireless connection, so ret stays false and the method
            // returns true.
            if (this.ConnectionType != SpeakerConnectionType.WirelessConnection)
            {
                // The colons are removed and the first six hex digits dropped, keeping the last
                // six. For example, "00:1A:2B:0C:4D:5E" gives "001A2B0C4D5E" and then "0C4D5E"; a
                // name ending in "0C4D5E" makes ret true.
                string serialIdentifier = _MacAddress.Replace(":", "").Substring(6);
                ret = this.Name.EndsWith(serialIdentifier);

                //Odd ID scenario condition
                if (!ret && serialIdentifier.StartsWith("0"))
                {
                    // When the suffix starts with '0', the name may carry only five digits, so
                    // "0C4D5E" is retried as "C4D5E".
                    serialIdentifier = serialIdentifier.Substring(1);
                    ret = this.Name.EndsWith(serialIdentifier);
                }
            }
            // The result is inverted: a name that still ends with the MAC suffix gives ret true,
            // so the method returns false.
            return ret == false;
        }

        #region Implementation of ISpeakerDevice

        /// <summary>
        /// The number of seconds SetDetailsTimeoutHandler waits for a settings run before reporting
        /// a timeout; it defaults to 60.
        /// </summary>
        public double WatchTimerValue
        {
            get
            {
                return _WatchTimerValue;
            }
            set 
            {
                _WatchTimerValue = value;
            }
        }

        public String Name
        {
            get
            {
                return this._Name;
            }
            // PropertyChanged("Name") fires only when the value differs, and it fires on whichever
            // thread assigns it, often a worker thread during SetDetails.
            internal set
            {
                if (value != this._Name)
                {
                    this._Name = value;
                    NotifyPropertyChanged("Name");
                }
            }
        }

        public String MacAddress
        {
            get
            {
                return _MacAddress;
            }
            internal set
            {
                _MacAddress = value;
            }
        }

        public String SerialNo
        {
            get
            {
                return _SerialNo;
            }
            internal set
            {
                _SerialNo = value;
            }
        }

        public String FullFirmwareVersion
        {
            get
            {
                return _FullFirmwareVersion;
            }
            internal set
            {
                _FullFirmwareVersion = value;
            }
        }

        public String McuFirmwareVersion
        {
            get 
            {
                string returnData = "";
                // Each read of this property launches an external process, and it does so only
                // when the "MCUFirmwareVersion" app setting exists; otherwise the result is an
                // empty string.
                if (ConfigurationManager.AppSettings["MCUFirmwareVersion"] != null)
                {
                    _log.Info("Attempting to get bootloader-version");

                    try
                    {
                        Process p = new Process();
                        // Redirect the output stream of the child process.
                        p.StartInfo.WorkingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                        p.StartInfo.UseShellExecute = false;
                        p.StartInfo.CreateNoWindow = true;
                        // Both output streams are redirected; stdout is read fully before stderr,
                        // and stderr is read before WaitForExit.
                        p.StartInfo.RedirectStandardOutput = true;
                        p.StartInfo.RedirectStandardError = true;
                        p.StartInfo.FileName = "binn\\DFUFlasher.exe";
                        p.StartInfo.Arguments = "ZeppelinAir dump";

                        p.Start();
                        List<byte> readBytes = new List<byte>();

                        using (BinaryReader commandReader = new BinaryReader(p.StandardOutput.BaseStream))
                        {
                            try
                            {
                                // The loop has no exit condition. ReadByte throws at end of
                                // stream, and that exception ends the read and is logged, leaving
                                // readBytes holding the whole dump.
                                while (true)
                                {
                                    readBytes.Add(commandReader.ReadByte());
                                }
                            }
                            catch (Exception readEx)
                            {
                                _log.Error(readEx);
                            }
                        }
                        
                        var error = p.StandardError.ReadToEnd();
                        p.WaitForExit();
                        // The collected bytes are handed to McuFile.Create, and its Version
                        // becomes the result. Any failure, including a failed process start, is
                        // logged, and an empty string is returned.
                        var mcu = McuFile.Create(readBytes);
                        string mcuVersion = mcu.Version;
                        _log.Info("MCU Version - " + mcuVersion);
                        _log.Info("Speaker:McuFirmwareVersion Errors - " + error);
                        returnData = mcuVersion;
                    }
                    catch (Exception ex)
                    {
                        _log.Error("Speaker:McuFirmwareVersion - exception: " + ex.Message);
                    }
                }
                else
                {
                    returnData = string.Empty;
                }

                return returnData;
            }
        }

        public bool FirmwareUpdateIsInProgress
        {
            get;
            set;
        }

        public bool RecoveryNeeded { get; internal set; }
        public bool SupportsSpotify { get; internal set; }
        public bool SupportsBluetooth { get; internal set; }
        public bool SupportsClearingPairedList { get; internal set; }
        public IEnumerable<string> BluetoothPairedList { get; internal set; }
        public void ClearBluetoothPairedList()
        {
            // The action does nothing unless the ClearBluetoothPairedListAction field has been
            // reassigned.
            ClearBluetoothPairedListAction.Invoke();
        }

        IFirmwareDriver ISpeakerDevice.GetFirmwareDriver
        {
            // Implemented explicitly, so it is reachable only through an ISpeakerDevice reference,
            // and it returns whatever GetFirmwareDriverFunc yields, null by default.
            get { return GetFirmwareDriverFunc.Invoke(); }
        }

        public String DefaultDeviceName
        {
            get
            {
                return "";
            }
        }

        public virtual SpeakerConnectionType ConnectionType 
        {
            get 
            {
                // The address checks take priority over the stored _ConnectionType. An address in
                // the 169.254 link-local range reads as ad hoc, for example 169.254.3.7.
                if (this._IPAddress.StartsWith("169.254"))
                {
                    return SpeakerConnectionType.AdhocConnection;
                }
                if (this._IPAddress.Contains("192.168.10.1"))
                {
                    return SpeakerConnectionType.ApConnection;
                }
                return this._ConnectionType;
            }
            internal set
            {
                this._ConnectionType = value;
            }
        }

        public SpeakerWirelessStrengthType Signal
        {
            get 
            {
                return SignalFunc.Invoke();
            }
        }

        /// <summary>
        /// The comparison with CompareTo is case-sensitive, so "Good" or an unlisted word falls
        /// through to noWireless.
        /// </summary>
        private SpeakerWirelessStrengthType DefaultSignal()
        {
            SpeakerWirelessStrengthType ret;
            if (this._Signal.CompareTo("poor") == 0)
                ret = SpeakerWirelessStrengthType.poorWireless;
            else if (this._Signal.CompareTo("marginal") == 0)
                ret = SpeakerWirelessStrengthType.marginalWireless;
            else if (this._Signal.CompareTo("good") == 0)
                ret = SpeakerWirelessStrengthType.goodWireless;
            else if (this._Signal.CompareTo("excellent") == 0)
                ret = SpeakerWirelessStrengthType.excellentWireless;
            else
                ret = SpeakerWirelessStrengthType.noWireless;
            return ret;
        }

        public virtual String SSID
        {
            get
            {
                // An SSID with odd length, or with length one or less, cannot be a hex byte
                // string, so it is returned unchanged.
                if (_SSID.Length % 2 == 1 || _SSID.Length <= 1)
                    return _SSID;
                string stringToCheck = _SSID;
                // Check for hexedecimal characters
                foreach (var c in stringToCheck)
                {
                    // One non-hex character is enough to return the stored text as it is.
                    if ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'))
                    {
                        //valid hex
                        continue;
                    }
                    return _SSID;
                }

                // The background load is not awaited, so the lookup below sees the cache as it
                // stands at this moment, possibly before the new scan has arrived.
                LoadCacheAsync();

                foreach (string encodedString in wirelessScanResultsAgeCache.Keys)
                {
                    if (!(wirelessScanResultsAgeCache[encodedString] is DateTime))
                    {
                        SSIDInfo ssidInfo = wirelessScanResultsAgeCache[encodedString] as SSIDInfo;
                        // In SSIDInfo, suffixUnencoded holds the hex digits from the scan line and
                        // suffixEncoded holds the decoded text, so a hex SSID that matches a
                        // scanned entry is shown as its decoded name.
                        if (String.Equals(ssidInfo.suffixUnencoded, _SSID, StringComparison.InvariantCultureIgnoreCase))
                        {
                            return ssidInfo.suffixEncoded;
                        }
                    }
                }
                return _SSID;
            }
            internal set
            {
                _SSID = value;
            }

        }

        public bool IsDHCP
        {
            get
            {
                return _IsDHCP;
            }
            internal set
            {
                this._IsDHCP = value;
            }
        }

        public String IPAddress
        {
            get
            {
                return _IPAddress;
            }
            internal set
            {
                _IPAddress = value;
                // Every assignment rebuilds the socket and the three device URIs, even when the
                // address is the same.
                SetDeviceURIs();
            }
        }

        public String SubnetAddress
        {
            get
            {
                return _SubnetAddress;
            }
            internal set
            {
                this._SubnetAddress = value;
            }
        }

        public String GatewayAddress
        {
            get
            {
                return _GatewayAddress;
            }
            internal set
            {
                _GatewayAddress = value;
            }
        }

        public String DNS1Address
        {
            get
            {
                return this._DNS1Address;
            }
            internal set
            {
                this._DNS1Address = value;
            }
        }

        public String DNS2Address
        {
            get
            {
                return this._DNS2Address;
            }
            internal set
            {
                this._DNS2Address = value;
            }
        }

        public String Encryption
        {
            get
            {
                return this._Encryption;
            }
            internal set
            {
                this._Encryption = value;
            }
        }

        public virtual bool ConnectTo(Action<ISpeakerDevice> pAction)
        {
            // The action runs synchronously on the caller's thread, and IsConnected is not changed
            // here.
            pAction(this);
            _log.Info("Inside Connect");
            return true;
        }

        public virtual void Disconnect()
        {
            // The backing field is written directly, so no "Disconnected" notification is raised.
            this._IsConnected = false;
            _log.Info("Inside Disconnect");
        }

        public void GetWirelessScans(Action<List<string>> pAction)
        {
            // Runs through GetWirelessScansAction, which DefaultGetWirelessScans serves unless it
            // has been reassigned.
            GetWirelessScansAction.Invoke(pAction);
        }

        private void DefaultGetWirelessScans(Action<List<string>> pAction)
        {
            getWirelessScansAction = pAction;
            this._log.Info("GetWirelessScans:: Beginning Async Invoker");
            // The scan runs on a thread-pool thread through the delegate's BeginInvoke, and the
            // caller's action is later invoked from GetWirelessScansAsyncCallback on that thread.
            GetWirelessScansAsyncDelegate caller = new GetWirelessScansAsyncDelegate(GetWirelessScansAsync);
            caller.BeginInvoke(new AsyncCallback(GetWirelessScansAsyncCallback), caller);
        }

        private List<string> GetWirelessScansAsync()
        {
            List<string> toReturn = new List<string>();
            int retryCount = 0;
            bool loadCacheSuccess = false;
            // This timestamp is captured once before any retry, and it is the reference point for
            // the 60-second staleness check.
            DateTime now = DateTime.Now;
            // Up to retryLimit (5) LoadCache attempts; if every attempt fails, the returned list
            // is empty.
            while (!loadCacheSuccess && retryCount < retryLimit)
            {
                try
                {
                    loadCacheSuccess = LoadCache();
                    // The continue statements still run the finally block, which counts the
                    // failure or, on success, builds the list.
                    continue;
                }
                catch (Exception ex)
                {
                    _log.ErrorFormat("GetWirelessScansAsync:: Exception occured in requesting the Scan XML from Speaker device {0}", ex);
                    loadCacheSuccess = false;
                    continue;
                }
                finally
                {
                    if (!loadCacheSuccess)
                    {
                        ++retryCount;
                        _log.ErrorFormat("GetWirelessScansAsync:: LoadCache attempt failed - retries - {0}", retryCount);
                    }
                    else
                    {
                        //remove stale cache items
                        List<string> removeList = new List<string>();
                        foreach (string wirelessScanResult in wirelessScanResultsAgeCache.Keys)
                        {
                            DateTime timeToCheck;
                            // A plain scan entry is stored as a boxed DateTime, and an entry
                            // containing "::0x" is stored as an SSIDInfo that carries its own
                            // time.
                            if (wirelessScanResultsAgeCache[wirelessScanResult] is DateTime)
                            {
                                // The boxed time is read back by formatting it to text and parsing
                                // that text again.
                                timeToCheck = DateTime.Parse(wirelessScanResultsAgeCache[wirelessScanResult].ToString());
                            }
                            else
                            {
                                timeToCheck = (wirelessScanResultsAgeCache[wirelessScanResult] as SSIDInfo).time;
                            }

                            // Entries not refreshed within 60 seconds of `now` are dropped; for
                            // example, a stamp of 10:00:00 checked at 10:01:05 is 65 s old and is
                            // removed.
                            if ((now - timeToCheck).TotalSeconds > 60)
                            {
                                removeList.Add(wirelessScanResult);
                            }
                        }

                        // Removal happens after enumeration because removing keys from a
                        // Dictionary during foreach over its Keys would throw.
                        foreach (string itemToRemove in removeList)
                        {
                            wirelessScanResultsAgeCache.Remove(itemToRemove);
                        }

                        // Plain entries are returned as their raw scan line. Encoded entries are
                        // returned as the decoded name followed by the security suffix, so the
                        // user sees readable text.
                        foreach (string wirelessScanResult in wirelessScanResultsAgeCache.Keys)
                        {
                            if (wirelessScanResultsAgeCache[wirelessScanResult] is DateTime)
                            {
                                toReturn.Add(wirelessScanResult);
                            }
                            else
                            {
                                SSIDInfo ssidInfo = wirelessScanResultsAgeCache[wirelessScanResult] as SSIDInfo;
                                toReturn.Add(ssidInfo.encodedWithSecurity);
                            }
                        }

                        Helpers.RemoveDuplicates(toReturn);
                        // Drops every entry that matches SpeakerFilterRegex.
                        toReturn.RemoveAll((string wirelessSpeaker) => SpeakerFilterRegex.IsMatch(wirelessSpeaker));
                        _log.InfoFormat("GetWirelessScansAsync:: Returning {0} wireless networks :",toReturn.Count);
                    }
                }
            }

            return toReturn;
        }

        /// <summary>
        /// Matches a setup-style network name: an optional fixed prefix, 2 to 13 alphanumerics and
        /// "_Setup_", or a second fixed prefix, then 5 or 6 hex digits and "(NONE)". For example,
        /// "AB12_Setup_1a2b3c(NONE)" matches. The pattern is unanchored, so a match anywhere
        /// removes the entry.
        /// </summary>
        protected readonly Regex SpeakerFilterRegex  =
            new Regex(@"((Zeppelin_)?[a-zA-Z0-9]{2,13}_Setup_|Zeppelin Wireless Repair )[a-fA-F0-9]{5,6}\(NONE\)");


        /// <summary>
        /// Keys are raw scan lines including the "(security)" suffix. Values are a boxed DateTime
        /// of the last sighting, or an SSIDInfo for lines that contain "::0x".
        /// </summary>
        Dictionary<string, object> wirelessScanResultsAgeCache = new Dictionary<string, object>();

        /// <summary>
        /// Returns true if both the XML was loaded into the cache and the cache was updated
        /// Returns false if either the load failed or the cache update
        ///   Cache update should never fail
        /// </summary>
        /// <returns></returns>
        private bool LoadCache()
        {
            string xml;
            try
            {
                // Without an IP address there is nothing to query, so the result is false rather
                // than an exception.
                if (!string.IsNullOrEmpty(this.IPAddress))
                {
                    xml = GetSpeakerXml(new HttpSocket("http://" + this.IPAddress), SCANASP);
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return false;
            }

            // Only the fetch is inside the try. If "<Results>" or "</Results>" is missing,
            // Substring throws to the caller, and GetWirelessScansAsync counts that as a failed
            // attempt.
            int start = xml.IndexOf("<Results>");
            // The text between the tags is kept, with line breaks and the opening tag removed and
            // doubled backslashes collapsed to one.
            string result = xml.Substring(start, xml.IndexOf("</Results>") - start).Replace("\r\n", "").Replace("<Results>", "").Replace("\\\\", "\\").Trim();
            // The fixed token separates entries in the page, and empty pieces between repeated
            // separators are dropped.
            ManageWirelessScans(result.Split(new string[] { "zirgtspghwq" }, StringSplitOptions.RemoveEmptyEntries));
            return true;
        }

        /// <summary>
        /// On a background thread (i.e., without blocking the current thread) loads the cache
        /// </summary>
        private void LoadCacheAsync()
        {

            _log.Info("LoadCasheAsync:: Loading cache on background thread");

            // Returns at once; LoadCache runs later on a thread-pool thread, and its outcome is
            // not reported anywhere.
            ThreadPool.QueueUserWorkItem(new WaitCallback(LoadCacheAsyncThread));
        }

        private void LoadCacheAsyncThread(object state)
        {
            LoadCache();
        }

        private void ManageWirelessScans(IEnumerable<string> wifiNetworkArray) //Manage the speaker bugs by re-encoding based on drivers
        {
            DateTime now = System.DateTime.Now;

            foreach (string network in wifiNetworkArray)
            {
                // Every entry must carry a '(' that starts its security suffix; an entry without
                // one is skipped.
                int end = network.IndexOf('(');
                if (end == -1)
                {
                    continue;
                }

                string networkWithoutSecurity = network.Substring(0, end);

                // An entry whose name before '(' is empty or whitespace, such as "(WPA2)", is
                // skipped.
                if (string.IsNullOrWhiteSpace(networkWithoutSecurity))
                {
                    continue;
                }

                // A repeated sighting replaces the stored value. A plain entry gets a fresh
                // timestamp, and an encoded entry is decoded again with the new time.
                if (wirelessScanResultsAgeCache.ContainsKey(network))
                {
                    if (wirelessScanResultsAgeCache[network] is DateTime)
                    {
                        wirelessScanResultsAgeCache.Remove(network);
                        wirelessScanResultsAgeCache.Add(network, now);
                        continue;
                    }
                    else
                    {
                        wirelessScanResultsAgeCache.Remove(network);
                        SSIDInfo SSIDInfo = NetworkEncoding(network, now);
                        wirelessScanResultsAgeCache.Add(network, SSIDInfo);
                    }
                    continue;
                }

                // The "::0x" marker introduces a hex-encoded SSID, which is decoded into an
                // SSIDInfo; any other entry stores only the time it was seen.
                if (network.Contains("::0x"))
                {
                    SSIDInfo ssidInfo = NetworkEncoding(network, now);
                    wirelessScanResultsAgeCache.Add(network,ssidInfo);
                }
                else
                {
                    wirelessScanResultsAgeCache.Add(network, now);
                }
            }

        }

        private SSIDInfo NetworkEncoding(string network, System.DateTime time)
        {
            Encoding encodingUsed = null;
            string unencodedSSID = "";
            // Requires "::0x" and a later '(' in the string, since a missing marker makes IndexOf
            // return -1 and Substring throw.
            int headerIndex = network.IndexOf("::0x");
            string unencodedNetwork = network.Substring(0, headerIndex);
            // For an entry "Name::0x4142(WPA2)", unencodedNetwork is "Name", encodedNetwork
            // becomes "4142" and footer becomes "(WPA2)".
            string encodedNetwork = network.Substring(headerIndex + 4);
            int footerIndex = encodedNetwork.IndexOf('(');
            string footer = encodedNetwork.Substring(footerIndex);
            encodedNetwork = encodedNetwork.Remove(footerIndex);

            // The hex digits are turned into bytes, and Helpers.GetEncodingUsed picks the text
            // encoding from that hex text; the decoded string is that encoding applied to those
            // bytes.
            byte[] encodedSSID = Helpers.StringToByteArray(encodedNetwork);
            encodingUsed = Helpers.GetEncodingUsed(encodedNetwork);

            unencodedSSID = encodingUsed.GetString(encodedSSID);

            // The argument order fills prefixUnencoded with the text before the marker,
            // suffixUnencoded with the hex digits, preEncoded with the full raw line,
            // suffixEncoded with the decoded text and securityType with the "(…)" suffix.
            return new SSIDInfo(time, encodingUsed, unencodedNetwork, encodedNetwork, network, unencodedSSID,
                footer);
        }

        private void GetWirelessScansAsyncCallback(IAsyncResult ar)
        {
            // EndInvoke returns the worker's list and rethrows any exception it raised, in which
            // case the stored action is not called.
            List<string> retList = ((GetWirelessScansAsyncDelegate)ar.AsyncState).EndInvoke(ar);
            ar.AsyncWaitHandle.Close();
            getWirelessScansAction(retList);
        }

        private delegate List<string> GetWirelessScansAsyncDelegate();

        public void RaiseNotifyPropertyChanged(string info)
        {
            NotifyPropertyChanged(info);
        }

        public void SetDetails(Dictionary<String, Object> pDetails, SetDetailsAction pAction, ISettingsProgressCallback settingsProgressCallback = null)
        {
            // Runs through SetDetailsOverwriteAction, which DefaultSetDetails serves unless it has
            // been reassigned.
            SetDetailsOverwriteAction.Invoke(pDetails, pAction, settingsProgressCallback);
        }

        private void DefaultSetDetails(Dictionary<String, Object> pDetails, SetDetailsAction pAction, ISettingsProgressCallback settingsProgressCallback = null)
        {
            // The callbacks are stored before validation, so even a rejected call replaces those
            // kept from an earlier run.
            setDetailsAction = pAction;
            SettingsProgressCallback = settingsProgressCallback;
            if (pDetails.ContainsKey(TCPIP))
            {
                // The check compares exact types, so a subclass of Dictionary<string, string> is
                // rejected; a null value makes GetType throw a NullReferenceException.
                if (pDetails[TCPIP].GetType() != typeof(Dictionary<string, string>))
                {
                    // With a progress callback, invalid input is reported through it and no
                    // exception is thrown; without one, an ArgumentException naming the key is
                    // thrown.
                    if (settingsProgressCallback != null)
                        settingsProgressCallback.InvalidParameters(this);
                    else
                        throw new ArgumentException("Argument type is not valid, argument value should be a Dictionary<string, string>", TCPIP);
                    return;
                }
            }
            foreach (string key in pDetails.Keys)
            {
                if (key != TCPIP)
                {
                    // Every non-TCPIP value must be exactly a string; the first mismatch stops
                    // validation, and no settings are sent.
                    if (pDetails[key].GetType() != typeof(string))
                    {
                        if (settingsProgressCallback != null)
                            settingsProgressCallback.InvalidParameters(this);
                        else
                            throw new ArgumentException("Argument type is not valid, argument value should be a string", key);
                        return;
                    }
                }
            }

            // A thread-pool worker starts the real work and waits for it up to WatchTimerValue
            // seconds; this method returns without waiting.
            SetDetailsTimeoutHandlerDelegate caller = new SetDetailsTimeoutHandlerDelegate(SetDetailsTimeoutHandler);
            caller.BeginInvoke(pDetails, new AsyncCallback(SetDetailsTimeoutHandlerCallback), caller);
            _InSetDetail = true;
        }

        public void SetDetails(Dictionary<String, Object> pDetails, ISettingsProgressCallback settingsProgressCallback)
        {
            // Passing null explicitly picks the three-parameter overload, so the run reports only
            // through the progress callback.
            SetDetails(pDetails, null, settingsProgressCallback);
        }

        public void SetDetails(Dictionary<String, Object> pDetails, SetDetailsAction pAction)
        {
            SetDetails(pDetails, pAction, null);
        }

        private void SetDetailsTimeoutHandler(Dictionary<string, object> pDetails)
        {
            SetDetailsAsyncDelegate caller = new SetDetailsAsyncDelegate(SetDetailsAsync);
            // SetDetailsAsync is started on another thread, and its wait handle is waited on for
            // WatchTimerValue seconds; for example, with the default 60, a run with both a name
            // change and a Wi-Fi change needs 10 s of built-in pauses plus the HTTP time.
            if (!caller.BeginInvoke(pDetails, new AsyncCallback(SetDetailsAsyncCallback), caller).AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(WatchTimerValue), false))
            {

                // On timeout the flag makes SetDetailsAsyncCallback skip its report when the
                // still-running work ends, so the caller hears only once.
                this.hasSetDetailsTimedOut = true;
                _InSetDetail = false;
                try
                {
                    this.Disconnect();
                }
                catch
                {
                }
                // The timeout report carries a copy of the request dictionary, holding whatever
                // result keys the worker had written by then.
                if (setDetailsAction != null)
                    setDetailsAction(new Dictionary<String, Object>(pDetails), this);
            }
            else
            {
                this.hasSetDetailsTimedOut = false;
            }
        }

        private void SetDetailsTimeoutHandlerCallback(IAsyncResult ar)
        {
            ((SetDetailsTimeoutHandlerDelegate)ar.AsyncState).EndInvoke(ar);
            ar.AsyncWaitHandle.Close();
        }

        private Dictionary<String, Object> SetDetailsAsync(Dictionary<String, Object> newDetails)
        {
            if (newDetails.ContainsKey(NEW_NAME))
            {   
                // Only if name is different
                if (newDetails[NEW_NAME].ToString().Trim() != this.Name)
                {
                    OnWillChangeName(this, newDetails);
                    int retCode = SetDeviceName(newDetails[NEW_NAME].ToString().Trim());
                    bool isSuccess = false;
                    // The return code maps as follows: -1 (exception) gives "ERROR", 0 (HTTP 200
                    // or 302) gives "SUCCESS", and any other HTTP status, for example 404, gives
                    // "FAILED".
                    if (retCode == -1)
                        newDetails[UPDATED_NAME] = "ERROR";
                    else if (retCode == 0)
                    {
                        newDetails[UPDATED_NAME] = "SUCCESS";
                        isSuccess = true;
                        Name = newDetails[NEW_NAME].ToString().Trim();
                    }
                    else
                        newDetails[UPDATED_NAME] = "FAILED";
                    OnDidChangedName(this, newDetails, isSuccess);
                }
            }
            // The network step runs when an SSID or a TCPIP entry is present; a WIFI_PASS entry
            // alone does not trigger it.
            if (newDetails.ContainsKey(WIFI_SSID) || newDetails.ContainsKey(TCPIP))
            {
                OnWillChangeNetworking(this, newDetails);
                string newWiFiDetail, newWiFiPassKey, newIP = string.Empty, newSubnet = string.Empty, newGateway = string.Empty;
                newWiFiDetail = newDetails.ContainsKey(WIFI_SSID) ? newDetails[WIFI_SSID].ToString().Trim() : string.Empty;
                newWiFiPassKey = newDetails.ContainsKey(WIFI_PASS) ? newDetails[WIFI_PASS].ToString().Trim() : string.Empty;

                if (newDetails.ContainsKey(TCPIP))
                {
                    // Validation in DefaultSetDetails guarantees this cast, and a missing inner
                    // key becomes an empty string, which BuildWiFiQueryString treats as DHCP.
                    Dictionary<String, String> d = (Dictionary<String, String>)newDetails[TCPIP];
                    newIP = d.ContainsKey(IP) ? d[IP] : string.Empty;
                    newSubnet = d.ContainsKey(SUBNET) ? d[SUBNET] : string.Empty;
                    newGateway = d.ContainsKey(GATEWAY) ? d[GATEWAY] : string.Empty;
                }
                int retCode = SetWiFiDetails(newWiFiDetail, newWiFiPassKey, newIP, newSubnet, newGateway);
                bool isSuccess = false;
                if (retCode == -1)
                    newDetails[UPDATED_WIFI] = "ERROR";
                else if (retCode == 0)
                {
                    newDetails[UPDATED_WIFI] = "SUCCESS";
                    isSuccess = true;
                }
                else
                    newDetails[UPDATED_WIFI] = "FAILED";
                OnDidChangedNetworking(this, newDetails, isSuccess);
            }
            // The same dictionary the caller passed in is returned, now carrying the Updated_*
            // result keys.
            return newDetails;
        }

        private void SetDetailsAsyncCallback(IAsyncResult ar)
        {
            SetDetailsAsyncDelegate caller = (SetDetailsAsyncDelegate)ar.AsyncState;
            ar.AsyncWaitHandle.Close();
            // EndInvoke returns the dictionary from SetDetailsAsync and rethrows any exception it
            // raised.
            Dictionary<String, Object> retValue = caller.EndInvoke(ar);
            _log.Info("** SetDetailsAsyncCallback **");
            // After a timeout the result has already been reported, so this completion is logged
            // and otherwise ignored.
            if (!hasSetDetailsTimedOut)
            {
                _InSetDetail = false;
                try
                {
                    // Disconnect is wrapped so a failure there cannot stop the result callback.
                    this.Disconnect();
                }
                catch
                {
                }
                if (setDetailsAction != null)
                    setDetailsAction(retValue, this);
            }
        }

        public void Log(String pLogStr)
        {
            this._log.Info(pLogStr);
        }

        public bool UpdatingFirmware
        {
            get { return _UpdatingFirmware; }
            set { _UpdatingFirmware = value; }
        }

        public bool ApplyFirmware(String filePath, IFirmwareProgressCallback callback)
        {
            // The callback is stored in a field that every later firmware step reports through, so
            // a new call redirects reports from an update still in progress.
            callbackImplementation = callback;
            // Only the ".fw" extension is checked, ignoring case; the file's content is not
            // examined here.
            if (!Path.GetExtension(filePath).Equals(".fw", StringComparison.InvariantCultureIgnoreCase))
            {
                firmwareProceedFlag = false;
                callbackImplementation.FirmwareError(this, null, "Selected file is not a valid Firmware file : " + filePath);
                return false;
            }
            firmwareProceedFlag = true;
            ApplyFirmwareAsyncDelegate caller = new ApplyFirmwareAsyncDelegate(ApplyFirmwareAsync);
            // Returning true means only that the update was queued; success or failure arrives
            // later through the callback.
            caller.BeginInvoke(filePath, new AsyncCallback(ApplyFirmwareAsyncCallback), caller);
            return true;
        }

        private void ApplyFirmwareAsync(string filePath)
        {
            // The mode is "ADMIN" when the normal status page answers, "BSL" when only the
            // firmware status page answers, and "NA" otherwise.
            string deviceMode = GetDeviceCurrentOperatingMode();            
            if (deviceMode == "ADMIN")
            {
                // When the switch fails, SwitchDeviceIntoBSLMode has already reported the error,
                // so nothing more is done.
                if (SwitchDeviceIntoBSLMode())
                {
                    // Wait a few seconds to ensure that the device switches to download mode
                    Thread.Sleep(5000);
                    // Check if the device is now in the download mode
                    if (IsDeviceInBSLMode())
                        UploadFirmwareToDevice(filePath);
                    else
                        callbackImplementation.FirmwareError(this, null, "Device connection timeout, cannot connect to device in Firmware update mode");
                }
            }
            else if (deviceMode == "BSL")
            {
                // A device already in BSL mode with an update running is only monitored; an idle
                // one gets the file uploaded.
                if (FirmwareUpdateInProgress())
                {
                    FirmwareProgressAsyncDelegate caller = new FirmwareProgressAsyncDelegate(FirmwareProgressAsync);
                    caller.BeginInvoke(new AsyncCallback(FirmwareProgressAsyncCallback), caller);
                }
                else
                {
                    UploadFirmwareToDevice(filePath);
                }
            }
            else
            {
                callbackImplementation.FirmwareError(this, null, "Cannot connect to device, please check if device is switched on and try again");
            }
        }
        private bool SwitchDeviceIntoBSLMode()
        {
            try
            {
                // Set the device into download mode
                using (WebClient wc = new WebClient())
                {
                    // The prepare page is fetched before the form is submitted with FUOption=LAN,
                    // and success is then reported as a reboot.
                    wc.DownloadString(FIRMWARE_PREPARE_URI);
                    string ret = wc.DownloadString(String.Format("http://" + this.IPAddress + "/goform/formPrepareFirmwareUpdateHandler?FUOption={0}&button={1}", Uri.EscapeDataString("LAN"), Uri.EscapeDataString("++++++Ok++++++")));
                    callbackImplementation.SpeakerRebooting(this, false);
                    return true;
                }
            }
            catch (WebException ex)
            {
                // Only WebException is caught here; other exceptions propagate to
                // ApplyFirmwareAsyncCallback, which reports them.
                callbackImplementation.FirmwareError(this, ex, "There was an error preparing the device for firmware update");
                _log.Error(ex);
                return false;
            }
        }

        private bool FirmwareUpdateInProgress()
        {
            string sXml = String.Empty;
            try
            {
                using (WebClient wc = new WebClient())
                {
                    sXml = wc.DownloadString(FIRMWARE_STATUS_URI);
                }
                XmlDocument doc = new XmlDocument();

                // Any text before the first '<' is cut so LoadXml starts at the root element.
                int location = sXml.IndexOf("<");
                if (location > 0)
                    sXml = sXml.Substring(location);

                // Every '&' is escaped so that bare ampersands in the page do not stop LoadXml.
                sXml = sXml.Replace("&", "&amp;");

                doc.LoadXml(sXml);

                string newVersion = doc.SelectSingleNode("/Status/new/version").InnerText.Replace("\r\n", "").Trim();
                int progress = Int32.Parse(doc.SelectSingleNode("/Status/progress/progress").InnerText.Replace("\r\n", "").Trim());
                // The device counts as idle only when the new version is "-1.-1" and progress is 0
                // or 100; for example "-1.-1" with progress 45, or a real version with progress 0,
                // returns true.
                if (newVersion.Equals("-1.-1", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (progress == 0 || progress == 100)
                        return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any parse or network failure counts as "not in progress", which leads
                // ApplyFirmwareAsync to upload.
                _log.Error(ex);
                return false;
            }
        }

        private bool UploadFirmwareToDevice(string filePath)
        {
            string uri = "http://" + this.IPAddress + "/goform/formPostHandler";
            try
            {
                // These headers apply only to this client's fetch of the prepare page; UploadFile
                // builds its own HttpWebRequest for the upload itself.
                WebClient wc = new WebClient();
                wc.UseDefaultCredentials = true;
                wc.Headers.Add("Referer", ("http://" + this.IPAddress + "/bl_index.asp"));
                wc.Headers.Add("Accept", "*/*");
                wc.Headers.Add("Accept-Language", "en-US");
                wc.Headers.Add("Origin", ("http://" + this.IPAddress));
                wc.Headers.Add("Accept-Encoding", "gzip, deflate");

                wc.DownloadString(FIRMWARE_PREPARE_URI);

                // UploadFile reports its own outcome through the callbacks; the true returned here
                // means only that the upload ran without an exception escaping.
                UploadFile(uri, filePath, uploadprogress, UploadComplete);
                return true;
            }
            catch (Exception ex)
            {
                callbackImplementation.FirmwareError(this, ex, "There was an error uploading firmware to the device");
                _log.Error(ex);
                return false;
            }
        }

        private void UploadFile(string uploadURL, string filePath, Action<int> progress, Action<bool> uploadComplete)
        {
            const int buffer_size = 4096;
            // Expect: 100-continue is turned off so the body is sent at once instead of first
            // waiting for an interim reply.
            System.Net.ServicePointManager.Expect100Continue = false;
            HttpWebRequest w = (HttpWebRequest)System.Net.WebRequest.Create(uploadURL);
            w.Method = "POST";
            string boundary = "xxManualUploadxx";
            byte[] boundarybytes = System.Text.Encoding.ASCII.GetBytes(boundary);
            w.ServicePoint.Expect100Continue = false;
            w.ContentType = string.Format("multipart/form-data; boundary={0}", boundary);
            w.AllowAutoRedirect = true;
            w.Headers.Add("Origin", "http://" + this.IPAddress);

            string filename = Path.GetFileName(filePath);
            // The body is built by hand: a part header naming the "appFirmware" field, the raw
            // file bytes, then a closing boundary line.
            string firstLine = string.Format("--{0}\r\nContent-Disposition: form-data; name=\"appFirmware\"; filename=\"{1}\"\r\n\r\n", boundary, filename);
            byte[] fbytes = System.Text.Encoding.ASCII.GetBytes(firstLine);
            string footerString = string.Format("\r\n--{0}--\r\n", boundary);
            byte[] footer = System.Text.Encoding.ASCII.GetBytes(footerString);

            FileStream imgstream = new FileStream(filePath, FileMode.Open, FileAccess.Read);

            // The length is fixed in advance, so the body is not sent chunked. With a 16-character
            // boundary the footer is 24 bytes, so a 1,000,000-byte file with a 120-byte header
            // gives 1,000,144.
            w.ContentLength = fbytes.Length + imgstream.Length + footer.Length;
            System.IO.Stream s = w.GetRequestStream();
            s.Write(fbytes, 0, fbytes.Length);
            byte[] buffer = new byte[buffer_size];
            int size;
            long FileSize = imgstream.Length;
            long totalSentBytes = 0;
            // Progress is the percentage of file bytes written so far; for example, 4096 of 8192
            // reports 50. An empty file skips the loop, so the division never sees zero.
            while ((size = imgstream.Read(buffer, 0, buffer.Length)) > 0)
            {
                totalSentBytes = totalSentBytes + size;
                progress((int)((100 * totalSentBytes) / FileSize));

                byte[] sendBuffer = new byte[size];
                Buffer.BlockCopy(buffer, 0, sendBuffer, 0, size);
                s.Write(sendBuffer, 0, sendBuffer.Length);
            }

            imgstream.Close();
            imgstream.Dispose();

            s.Write(footer, 0, footer.Length);
            s.Close();
            s.Dispose();

            WebResponse wresp = null;
            try
            {
                using (wresp = w.GetResponse())
                {
                    string result = new StreamReader(wresp.GetResponseStream()).ReadToEnd();
                    // Any reply containing "ERROR" in any letter case counts as a failed upload.
                    if (result != null && result.ToUpper().Contains("ERROR"))
                    {
                        callbackImplementation.FirmwareError(this, null, "Firmware upload ERROR: " + result);
                        uploadComplete(false);
                    }
                    else
                    {
                        uploadComplete(true);
                    }
                }
            }
            catch (Exception ex)
            {
                wresp = null;
                callbackImplementation.FirmwareError(this, ex, "There has been an error in the firmware update process, please try again");
            }
            finally
            {
                wresp = null;
                w = null;
            }
        }

        private void uploadprogress(int progress)
        {
            // Upload progress is always reported against module 0.
            callbackImplementation.FirmwareUploading(this, 0, progress);
        }

        private void UploadComplete(bool success)
        {
            if (success)
            {
                // Confirm to complete the Firmware update process
                using (WebClient wc = new WebClient())
                {
                    // The confirmation GET must succeed before progress polling starts; if it
                    // throws, the exception leaves this method.
                    wc.DownloadString(String.Format("http://" + this.IPAddress + "/goform/formDownloadConfirmationHandler?button={0}", "++++++Ok++++++"));
                }
                FirmwareProgressAsyncDelegate caller = new FirmwareProgressAsyncDelegate(FirmwareProgressAsync);
                caller.BeginInvoke(new AsyncCallback(FirmwareProgressAsyncCallback), caller);
            }
            else
            {
                callbackImplementation.FirmwareError(this, null, "There has been an error in the firmware update process, please try again");
            }
        }

        private void ApplyFirmwareAsyncCallback(IAsyncResult ar)
        {
            ApplyFirmwareAsyncDelegate caller = (ApplyFirmwareAsyncDelegate)ar.AsyncState;
            try
            {
                // EndInvoke rethrows any exception from ApplyFirmwareAsync, and it is reported as
                // a firmware error here.
                caller.EndInvoke(ar);
            }
            catch (Exception ex)
            {
                firmwareProceedFlag = false;
                callbackImplementation.FirmwareError(this, ex, "Error uploading firmware file, check log for details");
            }
        }

        private void wc_UploadProgressChanged(object sender, UploadProgressChangedEventArgs e)
        {
            callbackImplementation.FirmwareUploading(this, 0, e.ProgressPercentage);
        }

        private void wc_UploadFileCompleted(object sender, UploadFileCompletedEventArgs e)
        {
            // The reply is upper-cased and trimmed, so the "ERROR" test ignores letter case.
            string response = Encoding.UTF8.GetString(e.Result).ToUpperInvariant().Trim();

            if (response.Contains("ERROR"))
            {
                firmwareProceedFlag = false;
                callbackImplementation.FirmwareError(this, e.Error, response);
            }
            else if (firmwareProceedFlag)
            {
                // Confirm to complete the Firmware update process
                using (WebClient wc = new WebClient())
                {
                    wc.DownloadString(String.Format("http://" + this.IPAddress + "/goform/formDownloadConfirmationHandler?button={0}", Uri.EscapeDataString("++++++Ok++++++")));
                }
                FirmwareProgressAsyncDelegate caller = new FirmwareProgressAsyncDelegate(FirmwareProgressAsync);
                caller.BeginInvoke(new AsyncCallback(FirmwareProgressAsyncCallback), caller);
            }
            else
            {
                callbackImplementation.FirmwareError(this, null, "There has been an error in the firmware update process, please try again");
            }
        }

        private bool FirmwareProgressAsync()
        {
            string verbose = "";
            // The loop ends after two polls that report finished "YES" with progress 100; any poll
            // that is not finished leaves the counter as it is.
            int retryCount = 2;
            string finished;
            string progress;
            string success = "NO";
            string module;
            bool retry = false;
            WebClient wc = new WebClient();
            XmlDocument doc = new XmlDocument();

            while (retryCount > 0)
            {
                // The status page is polled every two seconds.
                Thread.Sleep(2000);
                try
                {
                    verbose = wc.DownloadString(FIRMWARE_STATUS_URI);

                    int location = verbose.IndexOf("<");
                    if (location > 0)
                        verbose = verbose.Substring(location);

                    verbose = verbose.Replace("&", "&amp;");

                    doc.LoadXml(verbose);

                    finished = doc.SelectSingleNode("/Status/progress/finished").InnerText.Replace("\r\n", "").Trim();
                    progress = doc.SelectSingleNode("/Status/progress/progress").InnerText.Replace("\r\n", "").Trim();
                    success = doc.SelectSingleNode("/Status/progress/success").InnerText.Replace("\r\n", "").Trim();
                    XmlNode node = doc.SelectSingleNode("/Status/progress/module");
                    // A missing module node is reported as module -1.
                    module = (node != null) ? node.InnerText.Replace("\r\n", "").Trim() : "-1";

                    // A non-numeric progress or module value makes Int32.Parse throw, which the
                    // catch below handles.
                    callbackImplementation.FirmwareUpdatingProgress(this, Int32.Parse(module), Int32.Parse(progress));

                    if (finished.Equals("YES", StringComparison.InvariantCultureIgnoreCase) && Int32.Parse(progress) == 100)
                        retry = true;
                    else
                        retry = false;

                    if (retry == true)
                        --retryCount;
                }
                catch (Exception ex)
                {
                    _log.Error(ex);
                    // Before a finished poll, a failure is rethrown and ends the monitor with an
                    // error; after one, it is only logged and polling continues.
                    if (!retry)
                    {
                        throw;
                    }
                }
            }

            wc.Dispose();
            // The outcome is the success value from the last poll that parsed, and it starts as
            // "NO" when no poll parsed.
            if (success.Equals("YES", StringComparison.InvariantCultureIgnoreCase))
            {
                // Speaker is re-booting after Firmware update success
                callbackImplementation.SpeakerRebooting(this, false);
                return true;
            }
            else
            {
                return false;
            }
        }

        private void FirmwareProgressAsyncCallback(IAsyncResult ar)
        {
            FirmwareProgressAsyncDelegate caller = (FirmwareProgressAsyncDelegate)ar.AsyncState;
            try
            {
                // EndInvoke rethrows an exception raised in FirmwareProgressAsync, and the catch
                // below reports it as a failed update.
                if (caller.EndInvoke(ar))
                {
                    // The wait gives the device time to come back after a successful update, and
                    // then the normal status page is polled to confirm it is ready.
                    Thread.Sleep(5000);
                    if (IsDeviceInAdminMode())
                        callbackImplementation.SpeakerReady(this);
                    else
                        callbackImplementation.FirmwareError(this, null, "Device connection timeout, cannot connect to device after Firmware upgrade");
                }
                else
                {
                    callbackImplementation.FirmwareError(this, null, "Firmware update failed");
                }
            }
            catch (Exception ex)
            {
                callbackImplementation.FirmwareError(this, ex, "Firmware update failed");
            }
        }

        private bool IsDeviceInBSLMode()
        {
            bool ret = false;
            int retryNumber = 0;
            bool success = false;

            // Up to retryLimit attempts, sleeping 10, 20, 30, 40 and 50 seconds after each
            // failure, so giving up takes about 150 s plus request time.
            while ((!success) && (retryNumber < retryLimit))
            {
                try
                {
                    using (WebClient wc = new WebClient())
                    {
                        wc.DownloadString(FIRMWARE_STATUS_URI);
                    }
                    ret = true;
                    success = true;
                }
                catch (WebException ex)
                {
                    _log.Error(ex);
                    ret = false;
                    success = false;
                    ++retryNumber;
                    Thread.Sleep(TimeSpan.FromSeconds(retryNumber * 10));
                    continue;
                }
                break;
            }
            return ret;
        }

        private bool IsDeviceInAdminMode()
        {
            bool ret = false;
            int retryNumber = 0;
            bool success = false;

            // This uses the same retry and backoff scheme as IsDeviceInBSLMode, but it probes the
            // normal status page.
            while ((!success) && (retryNumber < retryLimit))
            {
                try
                {
                    using (WebClient wc = new WebClient())
                    {
                        wc.DownloadString(STATUS_URI);
                    }
                    ret = true;
                    success = true;
                }
                catch (WebException ex)
                {
                    _log.Error(ex);
                    ret = false;
                    success = false;
                    ++retryNumber;
                    Thread.Sleep(TimeSpan.FromSeconds(retryNumber * 10));
                    continue;
                }
                break;
            }

            return ret;
        }

        private string GetDeviceCurrentOperatingMode()
        {
            using (WebClient wc = new WebClient())
            {
                try
                {
                    // Only a WebException from the first probe leads to the firmware status probe;
                    // any other exception propagates to the caller.
                    wc.DownloadString(STATUS_URI);
                    return "ADMIN";
                }
                catch (WebException ex)
                {
                    _log.Error(ex);
                    try
                    {
                        wc.DownloadString(FIRMWARE_STATUS_URI);
                        return "BSL";
                    }
                    catch (Exception wes)
                    {
                        _log.Error(wes);
                        return "NA";
                    }
                }
            }
        }

        public bool AllowedForDeviceName(char charToCheck)
        {
            return AllowedForDeviceNameDefaultFunc.Invoke(charToCheck);
        }

        private bool DefaultAllowedForDeviceName(char charToCheck)
        {
            // The rejected characters are # % + < > . backslash and the double quote.
            string charsNotAllowed = @"#%+<>.\" + "\"";

            if (supportedCharSet == null) //see http://www.asciitable.me/
            {
                int startRange = 0x00;
                int finalRange = 0x7f; //Okay
                string allowedString = string.Empty;

                // The bound is exclusive, so codes 0x00 to 0x7E are tested and 0x7F is left out;
                // control characters are kept. For example, 'A' is allowed, while '.' and 'é' are
                // rejected.
                for (int counter = startRange; counter < finalRange; counter++) //Copy chars to string
                {
                    char theChar = (char)counter;
                    if (charsNotAllowed.IndexOf(theChar) == -1)
                    {
                        allowedString += theChar;
                    }
                }

                // The set is built once per instance and reused on every later call.
                supportedCharSet = allowedString.ToCharArray();
            }

            //Array the index on a match ( >=0 )
            if (Array.IndexOf(supportedCharSet, charToCheck) >= 0)
            {
                return true;
            }
            return false;
        }

        public bool AllowedForPassword(char charToCheck)
        {
            // Accepts U+0020 through U+00FF; for example '~' and 'é' pass, while a tab or '€'
            // (U+20AC) fails.
            return charToCheck >= 0x20 && charToCheck <= 0xFF;
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            // Only the pending scan callback is cleared; no socket or other resource is released
            // here.
            this.getWirelessScansAction = null;
        }

        #endregion

        internal virtual void UpdateDeviceDetailsFromStatusXml(bool throwException)
        {
            // Runs through UpdateFromDeviceXmlAction, which
            // DefaultUpdateDeviceDetailsFromStatusXmlCall serves unless it has been reassigned.
            UpdateFromDeviceXmlAction.Invoke(throwException);
        }

        private void DefaultUpdateDeviceDetailsFromStatusXmlCall(bool throwException)
        {
            _log.Info("Inside UpdateDeviceDetailsFromStatusXml. Device ID:" + SerialNo);
            int retryCount = 0;
            bool retrySuccess = false;
            // Up to five attempts, sleeping retryCount × waitRetryDelayMultiplier seconds before
            // each one: 0, 1, 2, 3 and 4 s with the default multiplier.
            while (!retrySuccess && (retryCount < 5))
            {
                Thread.Sleep(TimeSpan.FromSeconds(retryCount * waitRetryDelayMultiplier));
                try
                {
                    // Each attempt replaces the socket, so later name and Wi-Fi requests go
                    // through the connection of the last read.
                    this.DeviceSocketConnection = new HttpSocket("http://" + this.IPAddress);
                    string xml = GetSpeakerXml(this.DeviceSocketConnection, SpeakerDevice.STATUSASP);
                    XmlDocument doc = new XmlDocument();
                    // The markup is passed through XMLParser.fixHTMLEntitiesInXML before LoadXml.
                    xml = XMLParser.fixHTMLEntitiesInXML(xml);
                    doc.LoadXml(xml);

                    // The lock object is static, so status parsing is serialized across all
                    // speaker instances, not just within this one.
                    lock (locker)
                    {
                        // A missing node makes InnerText throw a NullReferenceException, which is
                        // caught as a failed attempt; fields assigned before that point keep their
                        // new values.
                        Name = doc.SelectSingleNode("/Status/Name").InnerText.Replace("\r\n", "").Trim();
                        string tempFirmwareStr = doc.SelectSingleNode("/Status/Firmware/Version").InnerText.Replace("\r\n", "").Trim();
                        string tempHostStr = doc.SelectSingleNode("/Status/Firmware/Host").InnerText.Replace("\r\n", "").Trim();
                        string networkStatus = doc.SelectSingleNode("/Status/Connection/status").InnerText.Replace("\r\n", "").Trim();
                        string wirelessStatus = doc.SelectSingleNode("/Status/Connection/wireless").InnerText.Replace("\r\n", "").Trim();
                        string adhocStatus = doc.SelectSingleNode("/Status/Profile/Adhoc").InnerText.Replace("\r\n", "").Trim();

                        _Signal = doc.SelectSingleNode("/Status/Wireless/SignalStrength").InnerText.Replace("\r\n", "").Trim();
                        MacAddress = doc.SelectSingleNode("/Status/Profile/MAC").InnerText.Replace("\r\n", "").Trim();
                        SubnetAddress = doc.SelectSingleNode("/Status/Profile/SubNet").InnerText.Replace("\r\n", "").Trim();
                        GatewayAddress = doc.SelectSingleNode("/Status/Profile/Gateway").InnerText.Replace("\r\n", "").Trim();
                        DNS1Address = doc.SelectSingleNode("/Status/Profile/DNS1").InnerText.Replace("\r\n", "").Trim();
                        DNS2Address = doc.SelectSingleNode("/Status/Profile/DNS2").InnerText.Replace("\r\n", "").Trim();

                        string DHCPStatus = doc.SelectSingleNode("/Status/Profile/DHCP").InnerText.Replace("\r\n", "").Trim();
                        // Only the exact text "Static IP configuration" means static addressing;
                        // any other value counts as DHCP.
                        this.IsDHCP = (DHCPStatus.Trim() == "Static IP configuration") ? false : true;

                        _hostFirmwareVersion = tempHostStr;
                        if (tempFirmwareStr.Length >= 4)
                        {
                            // Only the last four characters of the firmware version are kept. For
                            // example, host "4.0" with version "1.2.3456" gives "4.0 (3456)".
                            tempFirmwareStr = tempFirmwareStr.Substring(tempFirmwareStr.Length - (4));
                        }
                        FullFirmwareVersion = tempHostStr + " (" + tempFirmwareStr + ")";

                        // Only the exact status "connected, BSS" counts as wireless, and the
                        // ConnectionType getter still lets the IP-address checks override it.
                        if (networkStatus == "connected, BSS")
                        {
                            ConnectionType = SpeakerConnectionType.WirelessConnection;
                        }
                        else
                        {
                            ConnectionType = SpeakerConnectionType.WiredConnection;
                        }

                        string ssid = doc.SelectSingleNode("/Status/Profile/SSID").InnerText.Replace("\r\n", "").Trim();
                        // The hex test here matches the SSID getter, but it loads the cache
                        // synchronously, so a decoded name is stored when the scan contains a
                        // match.
                        if (ssid.Length % 2 == 0 && ssid.Length > 1)
                        {
                            _log.Debug("UpdateDeviceDetailsFromStatusXml:: Detected an SSID that may be hex");
                            // Check for hexedecimal characters
                            bool isHexValue = false;
                            foreach (var c in ssid)
                            {
                                isHexValue = ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'));
                                if (!isHexValue)
                                {
                                    break;
                                }
                            }
                            if (isHexValue)
                            {
                                _log.Debug("UpdateDeviceDetailsFromStatusXml:: Detected an SSID that is all hex values, loading cache");
                                // An exception from LoadCache makes this whole attempt fail and
                                // retry.
                                LoadCache();
                                foreach (string encodedString in wirelessScanResultsAgeCache.Keys)
                                {
                                    if (!(wirelessScanResultsAgeCache[encodedString] is DateTime))
                                    {
                                        SSIDInfo ssidInfo = wirelessScanResultsAgeCache[encodedString] as SSIDInfo;
                                        if (String.Equals(ssidInfo.suffixUnencoded, ssid, StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            // The loop does not stop at the first match, so the
                                            // last matching cache entry wins.
                                            ssid = ssidInfo.suffixEncoded;
                                        }
                                    }
                                }
                            }
                        }
                        _SSID = ssid;

                        this.Encryption = doc.SelectSingleNode("/Status/Profile/Encryption").InnerText.Replace("\r\n", "").Trim();
                        _log.InfoFormat("hostversion String:{0}", tempHostStr);
                        _log.InfoFormat("Firmware Version:={0}", this.FullFirmwareVersion);
                        _log.InfoFormat("Speaker Device's status:=" + networkStatus, new object[0]);
                        _log.InfoFormat("Speaker Device's wireless status:={0}", wirelessStatus);
                        _log.InfoFormat("Speaker Device's adhoc status:={0}", adhocStatus);
                        // Reading SSID through the getter may start a background cache load when
                        // the stored value still looks like hex.
                        _log.InfoFormat("Speaker Device's ssid:={0}", this.SSID);
                        _log.InfoFormat("Speaker Device's status:={0}", this.ConnectionType.ToString());

                        retrySuccess = true;
                    }
                }
                catch (Exception ex)
                {
                    _log.Error("Exception occured in requesting the status XML from Speaker device");
                    _log.ErrorFormat("Failure to read device XML, retrying ({0})", retryCount);
                    _log.Error(ex);
                    ++retryCount;
                    retrySuccess = false;
                }
            }
            // A failure after all retries is silent unless the caller asked for an exception.
            if ((!retrySuccess) && throwException)
            {
                throw new Exception("Failure occured trying to read device XML");
            }
        }

        private string GetSpeakerXml(HttpSocket sock, string asp)
        {
            string ret = "";
            string statusCode;
            string description;
            // For example, asp "status.asp" requests "/1000/status.asp" on the socket's host.
            string response = sock.Get(string.Format("/1000/{0}", asp), null);

            _log.InfoFormat("GetSpeakerXml:: Xml returned by the speaker device for call of {0}", asp);

            HttpSocket.GetHttpStatus(response, out statusCode, out description);
            // Any status other than "200", including a redirect, is treated as failure.
            if (statusCode != "200")
                throw new Exception("SpeakerDevice::GetSpeakerXml:: Request failed with asp call of " + asp);

            string header;
            string body;
            HttpSocket.ParseResponse(response, out header, out body);

            // The XML starts at the first '<' of the body; a body with none, or an empty one,
            // throws below.
            int xmlStart = body.IndexOf("<");
            if (xmlStart >= 0)
                ret = body.Substring(xmlStart);

            if (string.IsNullOrEmpty(ret))
            {
                throw new Exception("SpeakerDevice::GetSpeakerXml:: Xml string is empty");
            }
            return ret;
        }

        private int SetDeviceName(String newDeviceName)
        {
            _log.Info("Inside Set_DeviceName");
            int retCode = 0;

            try
            {
                string encodedNewDeviceName = Helpers.URLEncode(newDeviceName);
                // After Helpers.URLEncode, "%26" and "%2B" are percent-encoded again. For example,
                // if "A&B" encodes to "A%26B", the query carries "A%2526B", which still reads
                // "%26" after one decoding.
                encodedNewDeviceName = encodedNewDeviceName.Replace("%26", "%2526");
                encodedNewDeviceName = encodedNewDeviceName.Replace("%2B", "%252B");

                string action = "/goform/formHandlerConfigureDMPName?DMPName=" + encodedNewDeviceName;

                _log.InfoFormat("Server IP={0} And Action={1}", this.IPAddress, action);
                string response = DeviceSocketConnection.Get(action, null);
                _log.InfoFormat("response:{0}", response);
                string statuscode;
                string description;
                HttpSocket.GetHttpStatus(response, out statuscode, out description);
                // 200 and 302 both count as success, and any other status becomes the return code;
                // a status that is not numeric makes Convert throw, and the result becomes -1.
                if (statuscode == "200" || statuscode == "302")
                {
                    retCode = 0;
                }
                else
                {
                    retCode = System.Convert.ToInt32(statuscode);
                }
                // Name is assigned and "ForceChangeName" is raised for any reply that arrived,
                // before the return code decides success.
                Name = newDeviceName;
                NotifyPropertyChanged("ForceChangeName");
            }
            catch (Exception ex)
            {
                _log.ErrorFormat("Exception occured in sending request for setting device name of the Speaker device");
                _log.Error(ex);
                return -1;
            }
            // Wait for 5 Secs as we have pushed the name details and need to wait to give device a time to recover
            _log.Info("Waiting for 5 Secs as we have pushed the name details and need to wait to give device a time to recover");
            // The five-second pause runs only when no exception occurred, since the catch returns
            // -1 before reaching it.
            Thread.Sleep(TimeSpan.FromSeconds(5));
            return retCode;
        }

        private int SetWiFiDetails(String newWiFiDetail, String newWiFiPassKey, String newIP, String newSubnet, String newGateway)
        {
            _log.Info("Inside SetWiFiDetails");

            /* KLUDGE to fix issue of loading encoded WiFi SSIDs back into the speaker */
            foreach (string encodedString in wirelessScanResultsAgeCache.Keys)
            {
                if (!(wirelessScanResultsAgeCache[encodedString] is DateTime))
                {
                    SSIDInfo ssidInfo = wirelessScanResultsAgeCache[encodedString] as SSIDInfo;
                    if (ssidInfo.encodedWithSecurity == newWiFiDetail)
                    {
                        newWiFiDetail = ssidInfo.preEncoded;
                    }
                }
            }

            string queryValue = BuildWiFiQueryString(newWiFiDetail, newWiFiPassKey, newIP, newSubnet, newGateway);
            int retCode = 0;

            try
            {
                string action = string.Format("/goform/formHandlerConfigureProfileSettings?{0}", queryValue);

                _log.InfoFormat("Server IP={0} And Action={1}", this.IPAddress, "/goform/formHandlerConfigureProfileSettings");
                string response = DeviceSocketConnection.Get(action, null);
                _log.Info("response returned by the Speaker Device:");
                _log.InfoFormat("{0}", response);

                string statuscode;
                string description;
                HttpSocket.GetHttpStatus(response, out statuscode, out description);
                // This uses the same status mapping as SetDeviceName: 200 or 302 gives 0, other
                // numeric codes pass through, and exceptions give -1.
                if (statuscode == "200" || statuscode == "302")
                {
                    retCode = 0;
                }
                else
                {
                    retCode = System.Convert.ToInt32(statuscode);
                }
            }
            catch (Exception ex)
            {
                _log.Error("Exception occured in sending request for setting WiFi details for the Speaker device");
                _log.Error(ex);
                retCode = -1;
            }
            finally
            {
                _log.Info("Waiting for 5 Secs as we have pushed the wifi details and need to wait to give device a time to recover");
                // The pause is in finally, so it runs even when the request throws.
                Thread.Sleep(TimeSpan.FromSeconds(5));
            }

            return retCode;
        }

        private string BuildWiFiQueryString(String newWiFiDetail, String newWiFiPassKey, String newIP, String newSubnet, String newGateway)
        {
            string queryString = "";
            string security = "";
            // Both Passphrase and Passphrase1 carry the pass key, and Key0 carries it only for
            // WEP.
            string wireless_ssid = newWiFiPassKey;
            string passphrase = newWiFiPassKey;
            string wepkey = "";
            string cipher = "AES";
            if (!string.IsNullOrEmpty(newWiFiDetail))
            {
                string SSID;
                string Encryption;
                string Cipher;
                // Helpers.ParseWiFiDetail splits the detail string into its SSID, encryption and
                // cipher parts, and the encryption part is also stored on this device.
                Helpers.ParseWiFiDetail(newWiFiDetail, out SSID, out Encryption, out Cipher);
                this.Encryption = Encryption;
                // An unrecognised encryption leaves Security1 empty, and an unrecognised cipher
                // keeps the AES default.
                switch (Encryption)
                {
                    case "WPA":
                    case "WPAPSK":
                        security = "WPAPSK";
                        break;
                    case "WPA2":
                    case "WPA2PSK":
                        security = "WPA2PSK";
                        break;
                    case "WEP":
                        security = "WEP";
                        wepkey = newWiFiPassKey;
                        break;
                    case "NONE":
                        security = "NONE";
                        break;
                }
                switch (Cipher)
                {
                    case "TKIP":
                        cipher = "TKIP";
                        break;
                    case "AES":
                        cipher = "AES";
                        break;
                }
                SSID = encodeWifiString(SSID);
                wepkey = encodeWifiString(wepkey);
                wireless_ssid = encodeWifiString(wireless_ssid);
                passphrase = encodeWifiString(passphrase);
                cipher = encodeWifiString(cipher);

                queryString = "ProfileName=Profile1" + "&SSID=MANUAL"; 
                queryString = queryString + "&SSID1=" + SSID; 
                queryString = queryString + "&Security1=" + security; 
                queryString = queryString + "&Key0=" + wepkey + "&Key1=&Key2=&Key3=&KeyIndex=1"; 
                queryString = queryString + "&Passphrase=" + wireless_ssid + "&Passphrase1=" + passphrase; 
                queryString = queryString + "&Cipher1=" + cipher;
            }
            else //new speaker case (setting wifi to none)
            {
                // With no SSID, the fixed profile turns wireless security off and sets the SSID to
                // NONE.
                queryString = "ProfileName=Profile1&SSID=NONE&SSID1=&Security1=NONE&Key0=&Key1=&Key2=&Key3=&KeyIndex=1&Passphrase=&Passphrase1=&Cipher1=AES";
            }

            if (!string.IsNullOrEmpty(newIP) && !string.IsNullOrEmpty(newSubnet) && !string.IsNullOrEmpty(newGateway))
            {
                queryString = queryString + String.Format("&IP={0}&Mask={1}&DefGW={2}&DNSSrv1={3}&DNSSrv2={4}", newIP, newSubnet, newGateway, newGateway, newGateway);
            }
            else
            {
                queryString = queryString + "&DHCPClient=";
            }
            queryString = queryString + "&button=Apply";
            return queryString;
        }

        private string encodeWifiString(string encodeString)
        {
            // This applies the same double encoding of '&' and '+' as SetDeviceName, so those
            // characters in an SSID or key reach the device as "%26" and "%2B" after one decoding.
            return Helpers.URLEncode(encodeString).Replace("%26", "%2526").Replace("%2B", "%252B");
        }

        private void SetDeviceURIs()
        {
            string uri = "http://" + this._IPAddress;
            this._DeviceSocketConnection = new HttpSocket("http://" + this._IPAddress);
            STATUS_URI = uri + "/1000/status.asp";
            FIRMWARE_STATUS_URI = uri + "/1000/firmware_status.asp";
            FIRMWARE_PREPARE_URI = uri + "/1000/firmware_prepare.asp";
        }

        public String NewerFirmwareURL()
        {
            return NewFirmwareURL;
        }

        #region Event Invocators
        protected void OnWillChangeName(ISpeakerDevice pDevice, Dictionary<String, Object> pDetails)
        {
            // Each invocator forwards to the callback from the latest SetDetails call, when one
            // was given, passing this instance.
            if (SettingsProgressCallback != null)
                SettingsProgressCallback.WillChangeName(this, pDetails);
        }

        protected void OnDidChangedName(ISpeakerDevice pDevice, Dictionary<String, Object> pDetails, bool success)
        {
            if (SettingsProgressCallback != null)
                SettingsProgressCallback.DidChangedName(this, pDetails, success);
        }

        protected void OnWillChangeNetworking(ISpeakerDevice pDevice, Dictionary<String, Object> pDetails)
        {
            if (SettingsProgressCallback != null)
                SettingsProgressCallback.WillChangeNetworking(this, pDetails);
        }

        protected void OnDidChangedNetworking(ISpeakerDevice pDevice, Dictionary<String, Object> pDetails, bool success)
        {
            if (SettingsProgressCallback != null)
                SettingsProgressCallback.DidChangedNetworking(this, pDetails, success);
        }

        protected void OnInvalidParameters(ISpeakerDevice pDevice)
        {
            if (SettingsProgressCallback != null)
                SettingsProgressCallback.InvalidParameters(this);
        }
        #endregion

        #region Implementation of INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        internal void NotifyPropertyChanged(String info)
        {
            // Handlers run synchronously on whichever thread raises the change, which is often a
            // thread-pool thread during settings or status updates.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }
        #endregion

        public bool CheckForEqualSpeaker(ISpeakerDevice differentSpeaker)
        {
            // Runs through CheckForEqualSpeakerFunc, which by default asks
            // Helpers.CheckForEqualSpeaker.
            return CheckForEqualSpeakerFunc.Invoke(differentSpeaker);
        }

        private bool DefaultCheckForEqualSpeaker(ISpeakerDevice differentSpeaker)
        {
            return Helpers.CheckForEqualSpeaker(this, differentSpeaker);
        }

        /// <summary>
        /// Decoded form of a scan line that carries a hex-encoded SSID, filled in by
        /// NetworkEncoding; suffixUnencoded holds the hex digits, and suffixEncoded holds the
        /// decoded text.
        /// </summary>
        private class SSIDInfo
        {
            public DateTime time;
            public string preEncoded;
            public Encoding encodingUsed;
            public string prefixUnencoded;
            public string suffixUnencoded;
            public string suffixEncoded;
            public string securityType;
            public string encodedWithSecurity;

            public SSIDInfo()
            {
            }

            public SSIDInfo(DateTime newTime, Encoding newEncodingUsed, string newPrefixUnencoded, string newSuffixUnencoded, string newPreEncoded, string newSuffixEncoded, string newSecurityType)
            {
                this.time = newTime;
                this.encodingUsed = newEncodingUsed;

                this.prefixUnencoded = newPrefixUnencoded;
                this.suffixUnencoded = newSuffixUnencoded;
                this.preEncoded = newPreEncoded;
                this.suffixEncoded = newSuffixEncoded;
                this.securityType = newSecurityType;
                // Concatenates the decoded name with the "(…)" suffix, and this combined text is
                // what scan results show and what SetWiFiDetails matches against.
                this.encodedWithSecurity = suffixEncoded + securityType;
            }
        }
        
        /// <summary>
        /// Static, so every SpeakerDevice instance shares this lock.
        /// </summary>
        static readonly object locker = new object();

        #region Minor declarations
        /// <summary>
        /// retryLimit caps the scan load attempts and the mode probes, and waitRetryDelayMultiplier
        /// scales the status-read backoff in seconds.
        /// </summary>
        private int retryLimit = 5;
        private int waitRetryDelayMultiplier = 1;

        private double _WatchTimerValue = 60;
        /// <summary>
        /// The logger is named after the declaring class, here SpeakerDevice.
        /// </summary>
        private readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private delegate Dictionary<String, Object> SetDetailsAsyncDelegate(Dictionary<String, Object> newDetails);
        private delegate void SetDetailsTimeoutHandlerDelegate(Dictionary<string, object> newDetails);
        private delegate void ApplyFirmwareAsyncDelegate(string filePath);
        private delegate bool FirmwareProgressAsyncDelegate();

        /// <summary>
        /// A flat array read in groups of four: a number followed by three strings.
        /// </summary>
        private object[] gMacAddressTable = new object[]
        {
            204799, "Zeppelin Air", "black", "ZeppelinAir",
            311295, "Zeppelin Air", "black", "ZeppelinAir-LCM",
            327679, "Zeppelin Air", "black", "ZeppelinAir",
            458751, "A7", "black", "A7",
            475135, "Z2", "black", "Z2",
            491519, "Z2", "white", "Z2",
            638975, "Z2", "black", "Z2-LCM",
            786431, "Z2", "white", "Z2-LCM",
            983039, "A5", "black", "A5",
            1310719, "", "", "",
            1355775, "Zeppelin Air", "black", "ZeppelinAir-LCM"
        };
        #endregion

        /// <summary>
        /// These stay empty until IPAddress is assigned, so mode probes and firmware calls need an
        /// address first.
        /// </summary>
        private string STATUS_URI = "";
        private string FIRMWARE_STATUS_URI = "";
        private string FIRMWARE_PREPARE_URI = "";

        /// <summary>
        /// Written by the timeout handler and read by SetDetailsAsyncCallback, so that a run which
        /// has timed out is not reported a second time.
        /// </summary>
        private bool hasSetDetailsTimedOut = false;

        private string _Name;
        private string _MacAddress;
        private string _SerialNo;
        private string _FullFirmwareVersion;
        private SpeakerConnectionType _ConnectionType;
        private string _Signal;
        private string _SSID;
        private bool _IsDHCP;
        private string _IPAddress;
        private string _SubnetAddress;
        private string _GatewayAddress;
        private string _DNS1Address;
        private string _DNS2Address;
        private string _Encryption;
        private String _hostFirmwareVersion;
        private bool _IsConnected;
        private string _NewFirmwareURL = string.Empty;
        private bool _UpdatingFirmware;
        private Interop.UPNPlib.UPnPDevice _upnpDevice;
        /// <summary>
        /// Set by ApplyFirmware and used by every later firmware step and handler to report errors,
        /// progress and reboots.
        /// </summary>
        private IFirmwareProgressCallback callbackImplementation;
        /// <summary>
        /// Cleared on a wrong file extension or a failed async run, and checked before the
        /// confirmation in wc_UploadFileCompleted.
        /// </summary>
        private bool firmwareProceedFlag;

        /// <summary>
        /// Null until the first AllowedForDeviceName check builds it.
        /// </summary>
        private char[] supportedCharSet;

        /// <summary>
        /// Internal override points, each given its Default behaviour in the constructor and
        /// replaceable within the assembly.
        /// </summary>
        internal Action<Action<List<string>>> GetWirelessScansAction;

        internal Action<bool> UpdateFromDeviceXmlAction;

        internal Action<Dictionary<string, object>, SetDetailsAction, ISettingsProgressCallback> SetDetailsOverwriteAction;

        internal Func<ISpeakerDevice, bool> CheckForEqualSpeakerFunc;

        internal Func<SpeakerWirelessStrengthType> SignalFunc;

        internal Func<bool> IsAlreadySetupFunc;

        internal Func<IFirmwareDriver> GetFirmwareDriverFunc;

        internal Func<List<string>> GetBluetoothPairedListFunc;

        internal Action ClearBluetoothPairedListAction;
        internal Func<Char, bool> AllowedForDeviceNameDefaultFunc;
    }
}
