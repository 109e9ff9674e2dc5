using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Logger.Core;
using RenviNix.Interfaces;
using EvviLio.Classes.Model;
using EvviLio.Classes.ViewModel;
using EvviLio.Interfaces.Controller;
using EvviLio.Interfaces.View;

namespace EvviLio.Classes.Controller
{
    /// <summary>
    /// Sends a new name, and the home network to join, to a speaker. Both calls return at once:
    /// an empty string when the speaker took the request, else the reason it was not sent. The
    /// outcome arrives later through onResult, on the thread that made the call (the UI thread),
    /// with the speaker's "SUCCESS", "FAILED" or "ERROR" for each part, or null for a part it
    /// did not report on (an unchanged name, or no answer in time).
    /// </summary>
    class DeviceController : IControllerBase
    {
        // The keys ISpeakerDevice.SetDetails reads and fills in.
        const string NewName = "NEW_Name";
        const string WifiSsid = "WIFI_SSID";
        const string WifiPass = "WIFI_PASS";
        const string Tcpip = "TCPIP";
        const string Ip = "IP";
        const string Subnet = "SUBNET";
        const string Gateway = "GATEWAY";
        const string UpdatedName = "Updated_Name";
        const string UpdatedWifi = "Updated_Wifi";

        const string NoSpeakerMessage = "The speaker is no longer available.";
        const string NoNameMessage = "Please enter a name for the speaker.";

        private readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public string SetDeviceName(ISpeakerDeviceViewItem device, string name, Action<string> onResult)
        {
            if (device == null || device.SpeakerDevice == null)
            {
                return NoSpeakerMessage;
            }
            if (string.IsNullOrWhiteSpace(name))
            {
                return NoNameMessage;
            }

            var details = new Dictionary<string, object> { { NewName, name.Trim() } };
            return Send(device.SpeakerDevice, details, (updatedName, updatedWifi, speakerDevice) => onResult(updatedName));
        }

        /// <summary>
        /// Sends the name and network of the setup page. sendingInfo is the model of the page
        /// shown meanwhile; that page follows the outcome through onResult, so it is not changed
        /// here.
        /// </summary>
        public string SetDetails(ISpeakerDeviceViewItem device, DeviceSetupModel setup, Action<string, string, ISpeakerDevice> onResult, vmAddDeviceSetup_SendingInfo sendingInfo)
        {
            if (device == null || device.SpeakerDevice == null)
            {
                return NoSpeakerMessage;
            }
            if (setup == null || string.IsNullOrWhiteSpace(setup.DeviceName))
            {
                return NoNameMessage;
            }
            if (setup.Network == null || !setup.Network.IsValid)
            {
                return setup.Network == null ? new NetworkDetailsModel().GetErrorMessage() : setup.Network.GetErrorMessage();
            }

            NetworkDetailsModel network = setup.Network;
            // The speaker takes the network as listed, security included, e.g.
            // "Home(WPA2PSK AES)", and reads the security in capitals; a network typed in by hand
            // carries the setup page's code, e.g. "Hidden(None)".
            int bracket = network.NetworkFullName.LastIndexOf('(');
            string ssid = network.NetworkFullName.Substring(0, bracket) + network.NetworkFullName.Substring(bracket).ToUpperInvariant();
            var details = new Dictionary<string, object>
            {
                { NewName, setup.DeviceName.Trim() },
                { WifiSsid, ssid },
                { WifiPass, network.SecurityType.IsSecured ? network.Password ?? string.Empty : string.Empty }
            };
            if (network.IsStaticIP)
            {
                details.Add(Tcpip, new Dictionary<string, string>
                {
                    { Ip, network.IPAddress.ToString() },
                    { Subnet, network.SubnetMask.ToString() },
                    { Gateway, network.Router.ToString() }
                });
            }

            return Send(device.SpeakerDevice, details, onResult);
        }

        string Send(ISpeakerDevice speakerDevice, Dictionary<string, object> details, Action<string, string, ISpeakerDevice> onResult)
        {
            SynchronizationContext caller = SynchronizationContext.Current;
            SetDetailsAction whenDone = (fragments, device) =>
            {
                object updatedName;
                object updatedWifi;
                fragments.TryGetValue(UpdatedName, out updatedName);
                fragments.TryGetValue(UpdatedWifi, out updatedWifi);
                _log.InfoFormat("SetDetails:: {0} name {1}, network {2}", device.MacAddress, updatedName, updatedWifi);

                if (caller != null)
                {
                    caller.Post(state => onResult(updatedName as string, updatedWifi as string, device), null);
                }
                else
                {
                    onResult(updatedName as string, updatedWifi as string, device);
                }
            };

            try
            {
                speakerDevice.SetDetails(details, whenDone);
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return ex.Message;
            }
            return string.Empty;
        }
    }
}
