using System;
using System.Net.NetworkInformation;
using System.Threading;

using RenviNix.Interfaces;
using RenviNix.Classes;
using System.Windows.Interop;

namespace RenviNix
{
    /// <summary>
    /// Factory class to get the discovery device
    /// </summary>
    public class SpeakerDiscoveryFactory
    {
        /// <summary>
        /// Window handle needed by USB discovery; USB is switched on by default only when one is
        /// given.
        /// </summary>
        readonly HwndSource _windowSource;

        #region Discoverers
        SpeakerUPnPDiscovery upnpSpeakers = null;
        SpeakerWiFiDiscovery wifiSpeakers = null;
        SpeakerUsbDiscovery usbSpeakers = null;
        SpeakerPingDiscovery pingSpeakers = null;
        SpeakerFrontierDiscovery frontierSpeakers = null;
        private readonly object _stopLock = new object();
        #endregion

        #region Initialisation

        public SpeakerDiscoveryFactory()
        {
            // USB is off here because this constructor sets no window handle.
            mIncludeWireless = mIncludeUPnP = mIncludePing = mIncludeFrontier = true;
            mIncludeUsb = false;
        }

        public SpeakerDiscoveryFactory(HwndSource windowSource = null)
        {
            _windowSource = windowSource;
            mIncludeWireless = mIncludeUPnP = mIncludePing = mIncludeFrontier = true;
            mIncludeUsb = _windowSource != null;
        }
        #endregion

        #region Properties
        private bool mIncludeUPnP;

        /// <summary>
        /// Gets or sets a value indicating whether [include wi fi].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [include wi fi]; otherwise, <c>false</c>.
        /// </value>
        public Boolean includeWireless
        {
            get { return mIncludeWireless; }
            set { mIncludeWireless = value; }
        }
        private bool mIncludeWireless;

        /// <summary>
        /// Gets or sets a value indicating whether [include U pn p].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [include U pn p]; otherwise, <c>false</c>.
        /// </value>
        public Boolean includeUPnP
        {
            get { return mIncludeUPnP; }
            set { mIncludeUPnP = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [include usb].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [include usb]; otherwise, <c>false</c>.
        /// </value>
        public Boolean includeUsb
        {
            get { return mIncludeUsb; }
            set { mIncludeUsb = value; }
        }
        private bool mIncludeUsb;

        /// <summary>
        /// Gets or sets a value indicating whether [include ping].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [include ping]; otherwise, <c>false</c>.
        /// </value>
        public Boolean includePing
        {
            get { return mIncludePing; }
            set { mIncludePing = value; }
        }
        private bool mIncludePing;

        /// <summary>
        /// Gets or sets a value indicating whether [include Frontier].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [include Frontier]; otherwise, <c>false</c>.
        /// </value>
        public Boolean includeFrontier
        {
            get { return mIncludeFrontier; }
            set { mIncludeFrontier = value; }
        }
        private bool mIncludeFrontier;

        /// <summary>
        /// callback to be triggered when all discoverers are stopped.
        /// </summary>
        /// <value>
        /// The stopped scanning call back.
        /// </value>
        public Action<SpeakerDiscoveryFactory> StoppedScanningCallBack { get; set; }
        #endregion

        #region Methods
        /// <summary>
        /// Shared handler for all discoverers; events from every source reach listeners the same
        /// way.
        /// </summary>
        private void upnpSpeakers_OnDeviceLost(ISpeakerDevice pDevice)
        {
            if (OnDeviceLost != null)
            {
                // Notify listeners of a device that's been lost.
                OnDeviceLost(pDevice);
            }
        }

        private void upnpSpeakers_OnDeviceFound(ISpeakerDevice pDevice)
        {
            if (OnDeviceFound != null)
            {
                // Notify listeners of a device that's been discovered.
                OnDeviceFound(pDevice);
            }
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
        /// Start scanning for supported speakers
        /// </summary>
        /// <returns>
        /// true - successful
        /// false - not successful
        /// </returns>
        public Boolean StartScanning()
        {
            if (mIncludeUPnP)
            {
                // The UPnP discoverer is created first because the Wi-Fi discoverer below takes a
                // reference to it.
                upnpSpeakers = new SpeakerUPnPDiscovery();
                upnpSpeakers.OnDeviceFound += upnpSpeakers_OnDeviceFound;
                upnpSpeakers.OnDeviceLost += upnpSpeakers_OnDeviceLost;
                upnpSpeakers.StartScanning();
            }

            if (mIncludeFrontier)
            {
                // Also created before Wi-Fi, which uses it as its Frontier scanner.
                frontierSpeakers = new SpeakerFrontierDiscovery();
                frontierSpeakers.OnDeviceFound += upnpSpeakers_OnDeviceFound;
                frontierSpeakers.OnDeviceLost += upnpSpeakers_OnDeviceLost;
                frontierSpeakers.StartScanning();
            }

            if (mIncludeWireless)
            {
                wifiSpeakers = new SpeakerWiFiDiscovery();
                // Null when UPnP is turned off.
                wifiSpeakers.mLanScanner = upnpSpeakers;
                wifiSpeakers.mFrontierScanner = frontierSpeakers;
                wifiSpeakers.OnDeviceFound += upnpSpeakers_OnDeviceFound;
                wifiSpeakers.OnDeviceLost += upnpSpeakers_OnDeviceLost;
                wifiSpeakers.StartScanning();
            }
            if (mIncludeUsb)
            {
                usbSpeakers = new SpeakerUsbDiscovery(_windowSource);
                usbSpeakers.OnDeviceFound += upnpSpeakers_OnDeviceFound;
                usbSpeakers.OnDeviceLost += upnpSpeakers_OnDeviceLost;
                usbSpeakers.StartScanning();
            }
            if (mIncludePing)
            {
                pingSpeakers = new SpeakerPingDiscovery();
                pingSpeakers.OnDeviceFound += upnpSpeakers_OnDeviceFound;
                pingSpeakers.OnDeviceLost += upnpSpeakers_OnDeviceLost;
                pingSpeakers.StartScanning();
            }
            return true;
        }

        /// <summary>
        /// Stop scanning for speakers
        /// </summary>
        public void StopScanning(Action<SpeakerDiscoveryFactory> stoppedScanningCallBack)
        {
            // Stored so the last discoverer to report stopped can call it.
            StoppedScanningCallBack = stoppedScanningCallBack;

            if (upnpSpeakers != null)
            {
                // Unsubscribed first so no found or lost events reach listeners after stop is
                // requested.
                upnpSpeakers.OnDeviceFound -= upnpSpeakers_OnDeviceFound;
                upnpSpeakers.OnDeviceLost -= upnpSpeakers_OnDeviceLost;
                // Each stop runs on the thread pool because the UPnP stop blocks until any scan
                // pass has ended.
                ThreadPool.QueueUserWorkItem(p => upnpSpeakers.StopScanning(StopScanningCallback));
            }

            if (wifiSpeakers != null)
            {
                wifiSpeakers.OnDeviceFound -= upnpSpeakers_OnDeviceFound;
                wifiSpeakers.OnDeviceLost -= upnpSpeakers_OnDeviceLost;
                ThreadPool.QueueUserWorkItem(p => wifiSpeakers.StopScanning(StopScanningCallback));
            }

            if (usbSpeakers != null)
            {
                usbSpeakers.OnDeviceFound -= upnpSpeakers_OnDeviceFound;
                usbSpeakers.OnDeviceLost -= upnpSpeakers_OnDeviceLost;
                ThreadPool.QueueUserWorkItem(p => usbSpeakers.StopScanning(StopScanningCallback));
            }

            if (pingSpeakers != null)
            {
                pingSpeakers.OnDeviceFound -= upnpSpeakers_OnDeviceFound;
                pingSpeakers.OnDeviceLost -= upnpSpeakers_OnDeviceLost;
                ThreadPool.QueueUserWorkItem(p => pingSpeakers.StopScanning(StopScanningCallback));
            }

            if (frontierSpeakers != null)
            {
                frontierSpeakers.OnDeviceFound -= upnpSpeakers_OnDeviceFound;
                frontierSpeakers.OnDeviceLost -= upnpSpeakers_OnDeviceLost;
                ThreadPool.QueueUserWorkItem(p => frontierSpeakers.StopScanning(StopScanningCallback));
            }

        }

        /// <summary>
        /// Runs on pool threads, one call per discoverer; the user callback fires only once all
        /// discoverer fields are null.
        /// </summary>
        internal void StopScanningCallback(ISpeakerDiscovery speakerDiscovery)
        {
            lock (_stopLock)
            {
                if (speakerDiscovery.GetType() == typeof(SpeakerUPnPDiscovery))
                {
                    upnpSpeakers = null;
                }

                if (speakerDiscovery.GetType() == typeof(SpeakerWiFiDiscovery))
                {
                    wifiSpeakers = null;
                }

                if (speakerDiscovery.GetType() == typeof(SpeakerUsbDiscovery))
                {
                    // USB discovery is the only one disposed here.
                    usbSpeakers.Dispose();
                    usbSpeakers = null;
                }

                if (speakerDiscovery.GetType() == typeof(SpeakerPingDiscovery))
                {
                    pingSpeakers = null;
                }

                if (speakerDiscovery.GetType() == typeof(SpeakerFrontierDiscovery))
                {
                    frontierSpeakers = null;
                }

                if (StoppedScanningCallBack != null && wifiSpeakers == null && upnpSpeakers == null && usbSpeakers == null && pingSpeakers == null && frontierSpeakers == null)
                {
                    //Once all discoverers are stopped, invoke the callback
                    StoppedScanningCallBack(this);
                }
            }
        }

        public void ResetShouldTargetDevice()
        {
            // Throws if UPnP scanning was not started or has already stopped.
            upnpSpeakers.ShouldTargetDevice = null;
        }

        public void CreateTestDevice()
        {
            upnpSpeakers.CreateTestDevice();
        }
        #endregion
    }
}
