/*
 * Fills a device info page with firmware version and MAC address, and passes the device, UI
 * service and controller data down to child controls. The registration child is always
 * initialized. The Bluetooth and Spotify children are initialized, and their grids made visible,
 * only when the speaker reports support. Parent views reach the registration child through
 * RegisterDeviceControl.
 */
using System.Windows;
using System.Windows.Controls;
using EvviLio.ClassExtentions;
using EvviLio.Common.Enums;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;
using SpeakerInformationManager;

namespace EvviLio.Classes.UserControlView
{
    /// <summary>
    /// Interaction logic for ucDeviceInfoSettings_Info.xaml
    /// </summary>
    public partial class ucDeviceInfoSettings_Info : UserControl
    {
        ISpeakerDeviceViewItem m_pDevice;

        public ucDeviceInfoSettings_RegisterDevice RegisterDeviceControl
        {
            get { return registerDevicecontrol; }
        }

        public ucDeviceInfoSettings_Info()
        {
            InitializeComponent();
        }

        #region ISubView implementation
        
        public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService, Interfaces.Controller.IControllerBase controllerStateData)
        {
            m_pDevice = selectedDevice;
            this.registerDevicecontrol.InitializeView(selectedDevice, uiService, controllerStateData);

            // Without reported support the child stays uninitialized and the grid keeps the
            // visibility set in markup.
            if (selectedDevice.SpeakerDevice.SupportsBluetooth == true)
            {
                this.BluetoothDeviceControl.InitializeView(selectedDevice, uiService, controllerStateData);
                this.BluetoothGrid.Visibility = Visibility.Visible;
            }

            if (selectedDevice.SpeakerDevice.SupportsSpotify == true)
            {
                this.SpotifyDeviceControl.InitializeView(selectedDevice, uiService, controllerStateData);
                this.SpotifyGrid.Visibility = Visibility.Visible;
            }
        }

        #endregion

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            //Load the device info data and display
            if (m_pDevice != null && m_pDevice.SpeakerDevice != null)
            {
                this.txtFirmwareVersion.Text = m_pDevice.SpeakerDevice.FullFirmwareVersion;
				
                // When the ShowMcuVersion setting is on, the MCU version is appended after two
                // spaces, so "2.1" and "0.9" display as "2.1  0.9".
                if (EvviLio.Classes.Controller.ConfigController.ShowMcuVersion)
                {
                    this.txtFirmwareVersion.Text += "  " + m_pDevice.SpeakerDevice.McuFirmwareVersion;
                }

                this.txtMACAddress.Text = m_pDevice.SpeakerDevice.MacAddress;
            }
        }
    }
}
