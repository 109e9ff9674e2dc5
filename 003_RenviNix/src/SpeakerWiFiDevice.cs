using System;
using System.Net.NetworkInformation;
using System.Threading;
using System.Net;
using System.Net.Sockets;

using RenviNix.Interfaces;
using Logger.Core;
using System.Reflection;

namespace RenviNix
{
    /// <summary>
    /// Represents a discoverable speaker over Wi-Fi
    /// </summary>
    internal class SpeakerWiFiDevice : SpeakerDevice
    {
        private readonly ILog _log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        private Thread mBkgThread = null;

        private string _SSID = null;

        private string _BSSID = null;

        internal SpeakerWiFiDiscovery mWireless = null;
        internal Action<ISpeakerDevice> mConnectToAction = null;

        private string uniqueDeviceIdentifier = null;


        /// <summary>
        /// Empty strings rather than null so callers can read these fields before details arrive.
        /// </summary>
        internal SpeakerWiFiDevice() : base()
        {
            SerialNo = "";
            UniqueDeviceIdentifier = "";
            FullFirmwareVersion = "";
        }

        /// <summary>
        /// Connect to the Wi-Fi speaker device.
        /// </summary>
        /// <returns>
        /// whether the request to connect to the speaker was successful
        /// </returns>
        public override bool ConnectTo(Action<ISpeakerDevice> pAction)
        {
            _log.Info("Inside SpeakerWiFiDevice_ConnectTo. SSID = " + SSID);
            if (pAction == null)
            {
                //User didnt pass action delegate, so run connect to in the same thread
                _log.Info("Action Delegate parameter is null. So calling connectTo in same thread");
                // Runs synchronously, so IsConnected is set only once connect returns.
                mWireless.connect(this);
                IsConnected = true;
            }
            else
            {
                //User passed action delegate, so create new thread to run connect to and invoke delegate upon connected
                mConnectToAction = pAction;
                // The connect runs on a new thread with this device as its argument; IsConnected
                // is not set on this path.
                mBkgThread = new Thread(mWireless.connect);
                mBkgThread.Start(this);
            }
            return true;
        }

        /// <summary>
        /// Disconnect from the Wi-Fi speaker.
        /// </summary>
        public override void Disconnect()
        {
            _log.Info("Inside SpeakerWiFiDevice_Disconnect. SSID = " + SSID);
            if (IsConnected)
            {
                mWireless.disconnect(this);
                IsConnected = false;
            }
        }

        /// <summary>
        /// A Wi-Fi speaker is never reported as already set up.
        /// </summary>
        public override Boolean IsAlreadySetup
        {
            get { return false; }
        }

        public override Boolean Equals(object obj)
        {
            Boolean result = false;

            if (obj.GetType() == typeof(SpeakerWiFiDevice))
            {
                SpeakerWiFiDevice otherWirelessDevice = (SpeakerWiFiDevice)obj;
                // Devices are equal when their BSSIDs match; obj must not be null, since GetType
                // would throw.
                result = (BSSID == otherWirelessDevice.BSSID);
            }
            return result;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public String BSSID
        {
            get
            {
                return _BSSID;
            }
            internal set
            {
                _BSSID = value;
            }
        }

        public override String SSID
        {
            get
            {
                return _SSID;
            }
            internal set
            {
                // Only the first value is kept; later assignments are ignored.
                if (_SSID == null)
                    _SSID = value;
            }
        }

        internal override String UniqueDeviceIdentifier
        {
            get
            {
                if (uniqueDeviceIdentifier == null)
                {
                    // Computed once from the BSSID with colons removed, for example
                    // "EC:66:D1:00:11:22" gives "EC66D1001122"; the BSSID must be set before first
                    // use.
                    uniqueDeviceIdentifier = _BSSID.Replace(":", "");
                }

                return uniqueDeviceIdentifier;
            }
        }

        public override SpeakerConnectionType ConnectionType
        {
            get
            {
                // A BSSID that begins with this prefix means the speaker runs its own access
                // point.
                if (_BSSID.StartsWith("EC:66:D1"))
                {
                    return SpeakerConnectionType.ApConnection;
                }
                else
                {
                    return SpeakerConnectionType.AdhocConnection;
                }
            }
            internal set
            {
                if (value != SpeakerConnectionType.AdhocConnection && value != SpeakerConnectionType.ApConnection)
                {
                    base.ConnectionType = value;
                }
            }
        }

        /// <summary>
        /// Decides whether a speaker found on the LAN should be represented by this Wi-Fi device.
        /// </summary>
        /// <param name="pMACAddress">MAC address of the speaker found on the LAN</param>
        /// <param name="ipNew">last path of the found speaker's presentation URL</param>
        /// <returns>this device, or null if it should not be used</returns>
        internal SpeakerDevice ShouldTargetDevice(string pMACAddress, string ipNew)
        {
            // When no IP is known yet, or the IP equals the last URL segment of the LAN device,
            // this object is used for it.
            if (string.IsNullOrEmpty(IPAddress) ||
                string.Compare(IPAddress, ipNew, StringComparison.Ordinal) == 0)
            {
                //Not Target, Use this as is.
                return this;
            }
            string currentMacAddress = MacAddress.Replace(":", "");
            // Otherwise a match needs the MAC address with colons removed to equal the serial
            // number passed in, which is compared with case and culture.
            if (pMACAddress.CompareTo(currentMacAddress) == 0)
            {
                if (_InSetDetail)
                {
                    //return dont use this class for set.
                    return null;
                }
                return this;
            }
            else
            {
                return null;
            }
        }
        internal override void UpdateDeviceDetailsFromStatusXml(bool throwException)
        {
            // Status XML is not re-read while details are being set.
            if (!_InSetDetail)
                base.UpdateDeviceDetailsFromStatusXml(throwException);
        }

    }
}
