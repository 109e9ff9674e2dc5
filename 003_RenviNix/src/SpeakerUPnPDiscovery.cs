using System;
using System.Collections.Generic;
using System.Linq;
using RenviNix.Interfaces;
using System.Threading;
using RenviNix.Utils;
using Interop.UPNPlib;
using System.Collections.Concurrent;
using Logger.Core;
using System.Reflection;

namespace RenviNix
{
    /// <summary>
    /// Callback that lets a found LAN speaker be matched to an existing device object; it receives
    /// the serial number and the last path segment of the presentation URL, and returns the object
    /// to fill in or null to make a new one.
    /// </summary>
    delegate SpeakerDevice ShouldTargetDevice(string pMACAddress, string ipNew);
    
    /// <summary>
    /// Class to discover speakers over LAN
    /// </summary>
    internal class SpeakerUPnPDiscovery : ISpeakerDiscovery
    {
        /// <summary>
        /// Logger named after the declaring type, so entries from this class can be filtered apart
        /// from the other discoverers.
        /// </summary>
        private readonly ILog _log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        UPnPDeviceFinder deviceFinderAsync = null;
        private UPnPDeviceFinderCallback deviceFinderCallback = null;
        /// <summary>
        /// Known speakers keyed by upper-cased, trimmed serial number; the periodic scan compares
        /// UPnP results against these keys, so every key must be written in that form.
        /// </summary>
        private Dictionary<String, ISpeakerDevice> zepDevicesList = new Dictionary<string, ISpeakerDevice>();
        private static readonly Object deviceListLocker = new Object();
        private int upnpFinderId = 0;
        /// <summary>
        /// Starts signalled; a scan pass resets it and sets it again when done, so StopScanning
        /// blocks until any pass in progress has finished.
        /// </summary>
        private ManualResetEvent scanStartStop = new ManualResetEvent(true);
        /// <summary>
        /// Cleared at the start of each scan pass and set when the async callback adds a device, so
        /// a pass whose snapshot may be stale leaves the list untouched.
        /// </summary>
        bool newZeppelinDeviceAddedFlag = false; //used to prevent racing conditions while adding device.
        public ShouldTargetDevice ShouldTargetDevice = null;

        private UPnPDeviceFinder deviceFinder = null;

        /// <summary>
        /// Lazily created finder used only for the blocking FindByType in the periodic scan, kept
        /// apart from the async finder.
        /// </summary>
        private UPnPDeviceFinder DeviceFinder
        {
            get 
            {
                if (deviceFinder == null)
                {
                    deviceFinder = new UPnPDeviceFinder();
                }
                return deviceFinder;
            }
        }

        #region Initialisation

        /// <summary>
        /// Initializes a new instance of the <see cref="SpeakerUPnPDiscovery"/> class.
        /// </summary>
        public SpeakerUPnPDiscovery()
        {
        }

        #endregion

        #region Event handling
        /// <summary>
        /// Event triggered when a device is found
        /// </summary>
        public event deviceStateChange OnDeviceFound;

        /// <summary>
        /// Event triggered when a device is lost
        /// </summary>
        public event deviceStateChange OnDeviceLost;
        #endregion

        #region Scanning methods
        /// <summary>
        /// Start scanning for speakers over LAN
        /// </summary>
        /// <returns>
        /// true - successful
        /// false - not successful
        /// </returns>
        public Boolean StartScanning()
        {
            _log.Info("Start Scanning:: Async scanning for upnp devices started");
            //Call UPnPDeviceFinder Async
            UPnPDeviceFinderAsync();
            return true;
        }

        /// <summary>
        /// A fresh finder and callback are made on each call, so calling StartScanning twice leaves
        /// the first async find running with no reference kept to cancel it.
        /// </summary>
        private void UPnPDeviceFinderAsync()
        {
            deviceFinderAsync = new UPnPDeviceFinder();

            deviceFinderCallback = new UPnPDeviceFinderCallback();
            deviceFinderCallback.OnDeviceAdded += new deviceAddedDelegate(deviceFinderCallback_OnDeviceAdded);
            deviceFinderCallback.OnDeviceRemoved += new deviceRemovedDelegate(deviceFinderCallback_OnDeviceRemoved);
            deviceFinderCallback.OnInitialSearchComplete += new initialSearchCompletedelegate(deviceFinderCallback_OnInitialSearchComplete);

            // Searches for every root device; filtering to speakers happens later by serial-number
            // prefix.
            upnpFinderId = deviceFinderAsync.CreateAsyncFind("upnp:rootdevice", 0, deviceFinderCallback);
            deviceFinderAsync.StartAsyncFind(upnpFinderId);
        }

        /// <summary>
        /// Periodic rescans begin only after the first async search has finished, and the first
        /// pass runs at once (due time 0).
        /// </summary>
        void deviceFinderCallback_OnInitialSearchComplete(int lFindData)
        {
            //Start a timer
            RemoveWatcherEnabled = true;
            // The timer is handed to its own callback through state; a one-shot due time with an
            // infinite period makes each pass schedule the next, so passes never overlap.
            Timer t = new Timer(new TimerCallback(ScanTimer_Elapsed));
            t.Change(0, Timeout.Infinite);
        }

        void deviceFinderCallback_OnDeviceAdded(UPnPDevice pDevice)
        {
            // Creating the device reads its status XML over the network, so the work moves off the
            // UPnP callback thread.
            ThreadPool.QueueUserWorkItem(FireDeviceFound, pDevice); 
        }

        void FireDeviceFound(Object objDevice)
        {
            UPnPDevice pDevice = (UPnPDevice)objDevice;

            if (System.Configuration.ConfigurationManager.AppSettings["LogAllUPnPDevices"] != null)
            {
                _log.Info("*********************** UPNP DEVICE ADDED ***********************");
                _log.InfoFormat("----Name := {0} ------------------", pDevice.FriendlyName);
                _log.InfoFormat("Serial Number := {0}", pDevice.SerialNumber);
                _log.InfoFormat("Model Name := {0}", pDevice.ModelName);
                _log.InfoFormat("Presentation Url := {0}", pDevice.PresentationURL);
            }

            // Returns null for devices that are not speakers or that fail while being read.
            SpeakerDevice zeppelin = CreateZeppelinDevice(pDevice);            
            if (zeppelin != null)
            {
                // Set before taking the lock so a scan pass already running sees that the list
                // changed.
                newZeppelinDeviceAddedFlag = true;

                try
                {
                    lock (deviceListLocker)
                    {
                        // Add throws if the key already exists, for example when the periodic scan
                        // added the same speaker first; the exception is logged and the event
                        // below is still raised.
                        zepDevicesList.Add(zeppelin.UniqueDeviceIdentifier, zeppelin);
                    }
                }
                catch (Exception ex)
                {
                    _log.ErrorFormat("FireDeviceFound:: ex {0}", ex);
                }

                //Trigger OnDeviceFound Event
                if (OnDeviceFound != null)
                {
                    OnDeviceFound(zeppelin);
                }
            }
        }


        void deviceFinderCallback_OnDeviceRemoved(string UDN)
        {
            _log.Info("*********************** UPNP DEVICE REMOVED ***********************");

            // The last 12 characters of the UDN are used as the device id; the UDN must be at
            // least 12 characters long or Substring throws.
            string DeviceId = UDN.Substring(UDN.Length - 12).Trim().ToUpperInvariant();

            //Find if the dictionary contains the serial number of the device removed, if so remove it.
            if (zepDevicesList.ContainsKey(DeviceId))
            {
                _log.InfoFormat("Known speaker device : Device ID := {0}", DeviceId);

                //Trigger OnDeviceLost Event
                if ((OnDeviceLost != null) && (zepDevicesList[DeviceId].GetType() == typeof(SpeakerDevice)))
                {
                    OnDeviceLost(zepDevicesList[DeviceId]);
                }

                lock (deviceListLocker)
                {
                    zepDevicesList.Remove(DeviceId);
                }
            }
            else
            {
                _log.InfoFormat("Unknown device type : Device UDN := {0}", UDN);
            }
        }

        /// <summary>
        /// Stop scanning for speakers over LAN
        /// </summary>
        public void StopScanning(Action<ISpeakerDiscovery> stopScanningCallBack)
        {
            _log.Info("StopScanning:: uPnP Stop Scanning, Background upnp devices scanning stopping.");

            // Stops the rescan chain; the wait below then holds the caller until a pass in
            // progress has ended.
            RemoveWatcherEnabled = false;
            scanStartStop.WaitOne();

            _log.Info("StopScanning:: uPnP Stop Scanning, calling CancelAsyncFind.");
            try
            {
                deviceFinderAsync.CancelAsyncFind(upnpFinderId);
            }
            catch(Exception ex)
            {
                _log.Error(ex);
            }
             
            // Called even if cancelling failed, so the factory can always count this discoverer as
            // stopped.
            stopScanningCallBack(this);
        }
        #endregion

        #region Methods
        /// <summary>
        /// Returns upper-cased, trimmed serial numbers so they compare equal to the dictionary
        /// keys.
        /// </summary>
        private List<string> GetZepplinDeviceIDsFromUPnPDevices(UPnPDevices upnpDevices)
        {
            List<string> zeppDeviceList = new List<string>();
            
            _log.Info("UPnP Devices:");
            foreach (UPnPDevice device in upnpDevices)
            {
                if (device.SerialNumber != null)
                {
                    if (device.SerialNumber.IndexOf("EC66D1") == 0)
                    {
                        _log.Info("GetZepplinDeviceIDsFromUPnPDevices:: Speaker Device found");
                        //Add the device serial number to a temp list that can be compared against the list of known devices later
                        zeppDeviceList.Add(device.SerialNumber.Trim().ToUpperInvariant());
                    }
                }
            }

            return zeppDeviceList;
        }

        /// <summary>
        /// Creates a Zeppelin device from the UPnP device
        /// </summary>
        /// <param name="device">UPnP device</param>
        private SpeakerDevice CreateZeppelinDevice(UPnPDevice device)
        {
            SpeakerDevice zeppelin = null;
            try
            {
                //In addition there are game consoles (such as the Microsoft Xbox) with SerialNumber starting EC66D1
                if (device.SerialNumber != null)
                {
                    // Only serials that begin with this prefix are treated as speakers; any other
                    // serial is ignored.
                    if (device.SerialNumber.IndexOf("EC66D1") == 0)
                    {
                        //This is a zeppelin device, create a zeppelin device object out of it and pass it back to the callee
                        _log.Info("CreateZeppelinDevice:: Device is a speaker device, get device details from status XML");

                        //this function would make it specific to a particular device.
                        if (ShouldTargetDevice != null)
                        {
                            //Need the last path of the Presentation URL as input
                            string tempLastPath;
                            if (device.PresentationURL[device.PresentationURL.Length - 1] == '/') //trim / on the right
                                tempLastPath = device.PresentationURL.Substring(0, device.PresentationURL.Length - 1);
                            else
                                tempLastPath = device.PresentationURL;

                            int i = tempLastPath.LastIndexOf('/');

                            if (i >= 0)
                                tempLastPath = tempLastPath.Substring(i + 1);

                            zeppelin = ShouldTargetDevice(device.SerialNumber, tempLastPath);
                        }

                        // Either no match callback is set or it declined, so a new object is used.
                        if (zeppelin == null)
                            zeppelin = new SpeakerDevice();

                        zeppelin.SerialNo = device.SerialNumber;
                        zeppelin.UniqueDeviceIdentifier = device.SerialNumber;
                        zeppelin.UpnpDevice = device;                        

                        //GET IP ADDRESS of the device
                        string tempIndexURL = device.PresentationURL;
                        tempIndexURL = tempIndexURL.Replace("http://", "");
                        int tempIndex = tempIndexURL.IndexOf('/');
                        tempIndex = (tempIndex == -1) ? tempIndexURL.Length : tempIndex;
                        zeppelin.IPAddress = tempIndexURL.Substring(0, tempIndex);

                        //Populate details from the status.xml of the device
                        zeppelin.UpdateDeviceDetailsFromStatusXml(true);
                    }
                }
            }
            catch (Exception ex)
            {
                //If 'Logitech C510 USB' webcam is plugged in, this
                //SpeakerDevice instantiation crashes while doing: Manufacturer := ((UPnPDevice)pDevice).Manufacturer;
                _log.ErrorFormat("Exception occured in CreateZeppelinDevice while creating SpeakerDevice object from UPnP Device, so ignoring the device {0}",ex);               
                
                // Any failure while reading the device makes it count as not found, so a bad
                // device never stops the discovery.
                zeppelin = null;
            }

            return zeppelin;
        }

        public void CreateTestDevice()
        {
        }
        #endregion

        public bool RemoveWatcherEnabled { get; set; }

        // Executes after a period to see if any device got lost without being intimated by the upnp found object. Some devices send byebye messages upon shutdown but sometimes lost devices are not notified about at all.
        private void ScanTimer_Elapsed(Object state)
        {
            ((Timer) state).Dispose();

            // StopScanning may have run while this timer was pending.
            if (!RemoveWatcherEnabled)
                return;

            _log.Info("DeviceStatusChangeWatcher::scanStartStop.Reset()");
            // Marks a pass as running so StopScanning waits for it.
            scanStartStop.Reset();

            try
            {
                DeviceStatusChangeWatcher();
            }
            catch (Exception ex)
            {
                _log.Error("DeviceStatusChangeWatcher:: Exception " + ex.Message);
            }
            finally
            {
                _log.Info("DeviceStatusChangeWatcher::scanStartStop.Set()");
                scanStartStop.Set();

                //Restart the timer
                if (RemoveWatcherEnabled)
                {
                    Timer t = new Timer(new TimerCallback(ScanTimer_Elapsed));
                    // Next pass 50 seconds after this one ends, and only while the watcher is
                    // still enabled.
                    t.Change(50000, Timeout.Infinite);
                }
            }
        }

        private void DeviceStatusChangeWatcher()
        {
            _log.Info("DeviceStatusChangeWatcher:: Scanning Local Area Network");

            lock(deviceListLocker) { 
            newZeppelinDeviceAddedFlag = false; }

            //Get upnp devices list
            UPnPDevices upDevices = DeviceFinder.FindByType("upnp:rootdevice", 0);

            //1. Compare upnp devices list with zepdevices list
            //1.a) if upnp does not contain zep device, indicates a Zep devices has been removed from n/w
            //       remove zep device from list of zepdevices
            //1.b) if upnp contain additional devices, indicates a new Zep device has been added to n/w
            //       add zepdevice to dictionary of zepdevices

            _log.InfoFormat("DeviceStatusChangeWatcher:: UPnP Devices Count:= {0} Known Devices Count:= {1}", upDevices.Count, zepDevicesList.Count);

            List<string> removeZepDevice = new List<string>();
            List<UPnPDevice> addZepDevice = new List<UPnPDevice>();

            List<String> zeppelinDeviceIdList = GetZepplinDeviceIDsFromUPnPDevices(upDevices);

            foreach (KeyValuePair<String, ISpeakerDevice> device in zepDevicesList)
            {
                if (!zeppelinDeviceIdList.Contains(device.Key))
                {
                    //Speaker device not found in the list of zepplin devices scanned from the network, so it could mean two things
                    //-- The scan was called very soon after the recent discovery of the device by ssdp:alive event - so... no action needed - ignore. But, with faster scanning like 15 seconds, this case hardly occurs.
                    //-- Device is present in our list but its not connected to the network
                    //Second case needs action.
                    _log.InfoFormat("DeviceStatusChangeWatcher:: Removing {0} MacId {1}", device.Value.Name, device.Value.MacAddress);
                    removeZepDevice.Add(device.Key);
                }
                else
                {
                    //printing for debug purpose
                    _log.InfoFormat("DeviceStatusChangeWatcher:: Keeping {0} MacId {1}", device.Value.Name, device.Value.MacAddress);
                }
            }

            //Now check any new devices have been added
            foreach (UPnPDevice device in upDevices)
            {
                if (device.SerialNumber != null && device.SerialNumber.IndexOf("EC66D1") == 0)
                {
                    bool found = false;
                    foreach (KeyValuePair<String, ISpeakerDevice> zepDevice in zepDevicesList)
                    {
                        if (device.SerialNumber.Trim().ToUpperInvariant() == zepDevice.Key)
                        {
                            found = true;
                        }
                    }

                    if (!found)
                    {
                        _log.Info("DeviceStatusChangeWatcher:: Adding device");
                        addZepDevice.Add(device);
                    }
                }
            }

            //Leave the lists alone if FireDeviceFound added a device during this check
            if (newZeppelinDeviceAddedFlag == true)
                return;

            //Update the lists only if sure something has to be done.
            foreach (String deviceId in removeZepDevice)
            {
                //Trigger OnDeviceLost Event
                if (!zepDevicesList[deviceId].IsConnected)
                {
                    if (OnDeviceLost != null)
                    {
                        OnDeviceLost(zepDevicesList[deviceId]);
                    }

                    lock (deviceListLocker)
                    {
                        zepDevicesList.Remove(deviceId);
                    }
                }
                else
                    _log.InfoFormat("DeviceStatusChangeWatcher:: {0} MacId {1} not removed because it is still connected", zepDevicesList[deviceId].Name, zepDevicesList[deviceId].MacAddress);

            }

            foreach (UPnPDevice newDevice in addZepDevice)
            {
                SpeakerDevice zeppelin = CreateZeppelinDevice(newDevice);
                if (zeppelin == null)
                    continue;

                //Trigger OnDeviceFound Event
                if (OnDeviceFound != null)
                {
                    OnDeviceFound(zeppelin);
                }

                lock (deviceListLocker)
                {
                    // Keyed the same way as the ID list so the next pass finds this entry.
                    zepDevicesList.Add(newDevice.SerialNumber.Trim().ToUpperInvariant(), zeppelin);
                }
            }
        }
    }
}
