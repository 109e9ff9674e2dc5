/*
 * Shows a speaker's network page: an editable device name, the current network name with an
 * Ethernet or Wi-Fi icon, and address details. InitializeView stores the device and UI service and
 * initializes the name and advanced settings children. It must run before Loaded, which reads the
 * stored device. Name edits are reported through OnDeviceNameChanged, and GetDeviceName reads the
 * current text back. The help button opens the Ethernet or Wi-Fi help card with the speaker's info
 * package.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using EvviLio.ClassExtentions;
using EvviLio.Common.Enums;
using EvviLio.CustomUIControls;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;
using SpeakerInformationManager;
using EvviLio.Classes.Model;
using System.Net;
using RenviNix.Interfaces;

namespace EvviLio.Classes.UserControlView
{
    public partial class ucDeviceInfoSettings_Network : UserControl
    {
        #region Class data

        IUIService m_uiService;
        ISpeakerDeviceViewItem m_pDevice;

        /// <summary>
        /// Optional callback raised on each device name text change; null means nobody listens.
        /// </summary>
        public Action OnDeviceNameChanged;

        #endregion

        #region Constructors

        public ucDeviceInfoSettings_Network()
        {
            InitializeComponent();
        }

        #endregion

        #region ISubView Implementation

        public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService, Interfaces.Controller.IControllerBase controllerStateData)
        {
            m_pDevice = selectedDevice;
            m_uiService = uiService; 
            this.advancedNetworkSettingsControl.InitializeView(selectedDevice, uiService);
            this.deviceNameControl.InitializeView(m_pDevice, m_uiService);
        }

        #endregion

        #region Public Methods

        public string GetDeviceName()
        {
            // Returns what the name control holds now, which may differ from the speaker's stored
            // name after editing.
            return this.deviceNameControl.Text;
        }

        #endregion

        #region Event Handlers
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Both icons start collapsed, so a missing device or a connection type that is neither
            // wired nor wireless shows no icon.
            this.imgEthernet.Visibility = Visibility.Collapsed;
            this.imgWiFi.Visibility = Visibility.Collapsed;

            //Load the device info data and display
            if (m_pDevice != null && m_pDevice.SpeakerDevice != null)
            {
                this.deviceNameControl.ViewModel.AllowAnyCharacter = m_pDevice.SpeakerDevice.IsZD2B();

                this.deviceNameControl.Text = m_pDevice.SpeakerDevice.Name;
                this.txtNetworkName.Text = m_pDevice.SpeakerDevice.SSID;

                if (m_pDevice.SpeakerDevice.ConnectionType == SpeakerConnectionType.WiredConnection)
                {
                    // For a wired link, the SSID written just above is replaced by this resource
                    // text.
                    this.txtNetworkName.Text = EvviLio.Resources.MainResource.EDT_003_01;
                    this.imgEthernet.Visibility = Visibility.Visible;
                }
                else if (m_pDevice.SpeakerDevice.ConnectionType == SpeakerConnectionType.WirelessConnection)
                {
                    this.imgWiFi.Visibility = Visibility.Visible;
                    this.imgWiFi.SetStrength(m_pDevice.SpeakerDevice.Signal);
                }

                NetworkDetailsModel advancedSettings = new NetworkDetailsModel();
                advancedSettings.IsStaticIP = !m_pDevice.SpeakerDevice.IsDHCP;
                advancedSettings.IsStaticIP = !m_pDevice.SpeakerDevice.IsDHCP;

                IPAddress ipAddr = null;
                if (!string.IsNullOrWhiteSpace(m_pDevice.SpeakerDevice.IPAddress) && IPAddress.TryParse(m_pDevice.SpeakerDevice.IPAddress, out ipAddr))
                {
                    advancedSettings.IPAddress = ipAddr;
                }

                ipAddr = null;
                if (!string.IsNullOrWhiteSpace(m_pDevice.SpeakerDevice.SubnetAddress) && IPAddress.TryParse(m_pDevice.SpeakerDevice.SubnetAddress, out ipAddr))
                {
                    advancedSettings.SubnetMask = ipAddr;
                }

                ipAddr = null;
                if (!string.IsNullOrWhiteSpace(m_pDevice.SpeakerDevice.GatewayAddress) && IPAddress.TryParse(m_pDevice.SpeakerDevice.GatewayAddress, out ipAddr))
                {
                    advancedSettings.Router = ipAddr;
                }

                // The finished model goes to the advanced settings control, after which
                // SetReadOnly is called on it.
                advancedNetworkSettingsControl.CurrentSelectedNetwork = advancedSettings;
                advancedNetworkSettingsControl.SetReadOnly();
            }
        }

        private void txtDeviceName_TextChanged(string obj)
        {
            // The text argument is not passed on, because the callback takes no parameters. The
            // current name is available from GetDeviceName.
            if (OnDeviceNameChanged == null) return;
            OnDeviceNameChanged();
        }
        #endregion

        #region Data Validation
        private void btnHelpNetworkName_Click(object arg1, RoutedEventArgs arg2)
        {
            SpeakerInfoPackage pInfoPackage = m_pDevice.SpeakerDevice.InfoPackage();
            if (pInfoPackage == null) return;   //No data to view
            // A wired connection opens the Ethernet help card and any other type opens the Wi-Fi
            // one. Both cards cast this package back in their InitializeView.
            m_uiService.LoadHelpCardViewItem(m_pDevice.SpeakerDevice.ConnectionType == SpeakerConnectionType.WiredConnection ? ConfigHelpCardViewItem.DeviceInfoSettings_EditEthernetConnectionHelp : ConfigHelpCardViewItem.DeviceInfoSettings_EditWiFiNetworkHelp, pInfoPackage);
        }
        #endregion
    } 
}
