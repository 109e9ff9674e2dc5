/*
 * Shows the success screen after setup, filling three text blocks from the speaker's name, its
 * marketing name and the SSID handed over as state data. For a ZD2B speaker below the minimum
 * recommended firmware, loading also asks whether to update. Choosing the right button opens the
 * firmware what's-new view. Next moves on to the AirPlay view.
 */
using System.Windows;
using System.Windows.Controls;

using EvviLio.Interfaces;
using EvviLio.Interfaces.View;
using EvviLio.Common.Enums;
using EvviLio.ClassExtentions;
using EvviLio.Resources;

namespace EvviLio.Classes.UserControlView
{
    public partial class ucAddDeviceSetup_Congratulations : UserControl, IDeviceConfigViewItem
    {
        IUIService                      m_uiService;
        ISpeakerDeviceViewItem          m_Device;

        /// <summary>
        /// Replaced in InitializeView by stateData as string; a non-string state gives null, which
        /// string.Format prints as empty text.
        /// </summary>
        string SSID             = "";

        public ucAddDeviceSetup_Congratulations()
        {
            InitializeComponent();
        }

        void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            this.txtBody1.Text = string.Format(MainResource.SET_025_02, m_Device.SpeakerDevice.Name, m_Device.SpeakerDevice.MarketingName(), SSID);
            this.txtBody2.Text = string.Format(MainResource.SET_025_03, m_Device.SpeakerDevice.MarketingName());
            this.txtBody3.Text = string.Format(MainResource.SET_025_04, m_Device.SpeakerDevice.Name);

            if (m_Device.SpeakerDevice.IsZD2B() && !m_Device.SpeakerDevice.MeetsMinimumRecommendedVersion())
            {

                // Only the right button leads to the firmware flow; any other answer leaves this
                // screen as it is.
                if (m_uiService.LoadErrorMessageBox(MainResource.SET_048_01, MainResource.SET_048_02, MainResource.CTA_017, MainResource.CTA_032) == ErrorMessageButtons.RightButton)
                {
                        // Disabling hit testing stops Next from starting a second navigation while
                        // the firmware view loads.
                        btnNext.IsHitTestVisible = false;
                        m_uiService.LoadFirmwareUpdateViewItem(FirmwareUpdateViewItem.Firmware_WhatsNew);
                    
                }
            }
        }

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            // Blocks repeated clicks while the next view loads.
            btnNext.IsHitTestVisible    = false;
            m_uiService.LoadDeviceConfigViewItem(DeviceConfigViewItem.AddDeviceSetup_UsingAirPlay);
        }

        public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService, object stateData)
        {
            m_uiService     = uiService;
            m_Device        = selectedDevice;
            // The sending-info view passes the found speaker's SSID here.
            SSID            = stateData as string;
        }
    }
}
