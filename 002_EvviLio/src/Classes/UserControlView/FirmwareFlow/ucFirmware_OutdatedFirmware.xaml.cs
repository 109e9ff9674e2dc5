/*
 * Tells the user the speaker's firmware is out of date and shows a URL taken from the "url"
 * metadata. Its only action, Cancel, closes device configuration through the UI service.
 */
using EvviLio.ClassExtentions;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;
using EvviLio.Resources;
using System.Windows;
using System.Windows.Controls;


namespace EvviLio.Classes.UserControlView.FirmwareFlow
{
    public partial class ucFirmware_OutdatedFirmware : UserControl, IFirmwareUpdateViewItem
    {
        private IUIService m_uiService;

        public ucFirmware_OutdatedFirmware()
        {
            InitializeComponent();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Disabling the button stops a second click from closing again.
            btnCancel.IsEnabled = false;
            m_uiService.DeviceConfigCloseAction();
        }


        public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService, object stateData = null)
        {
            // Re-enabled each time, so a reused control starts with a working button.
            btnCancel.IsEnabled = true;
            m_uiService = uiService;
            var deviceUrl = "";
            // The selected device comes first. Next comes stateData, but only when its exact type
            // is SpeakerInfoPackage, so subclasses fail the GetType check. Otherwise the URL stays
            // empty.
            if (selectedDevice != null)
            {
                deviceUrl = selectedDevice.SpeakerDevice.MetadataForKey("url");
            }
            else if (stateData != null && stateData.GetType() == typeof(SpeakerInformationManager.SpeakerInfoPackage))
            {
                deviceUrl = ((SpeakerInformationManager.SpeakerInfoPackage)stateData).MetadataForKey("url");
            }

            
            lblMessage1.Text = string.Format(MainResource.CAR_005_02, deviceUrl);
        }
    }
}
