using RenviNix.Interfaces;
using EvviLio.ClassExtentions;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;
using EvviLio.Resources;
using System.Windows;
using System.Windows.Controls;

namespace EvviLio.Classes.UserControlView.FirmwareFlow
{
    /// <summary>
    /// The step after Firmware_Unresponsive: the speaker is reset, and Next sets it up again
    /// through the add-new-speaker flow for its package.
    /// </summary>
    public partial class ucFirmware_UnresponsiveReset : UserControl, IFirmwareUpdateViewItem
    {
        private ISpeakerDevice _speakerDevice;
        private IUIService m_uiService;

        public ucFirmware_UnresponsiveReset()
        {
            InitializeComponent();
        }

        private void btnNext_OnClick(object sender, RoutedEventArgs e)
        {
            grdButtons.IsHitTestVisible = false;
            m_uiService.AddNewDeviceClickedFromHelp(_speakerDevice.InfoPackage());
        }

        private void btnCancel_OnClick(object sender, RoutedEventArgs e)
        {
            grdButtons.IsHitTestVisible = false;
            m_uiService.DeviceConfigCloseAction();
        }

        public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService, object stateData)
        {
            // As in Firmware_Unresponsive, the selected device names the speaker.
            _speakerDevice = selectedDevice.SpeakerDevice;
            m_uiService = uiService;

            Content1.Text = string.Format(MainResource.FMW_023_01, _speakerDevice.Model());
            Content2.Text = string.Format(MainResource.FMW_023_02, _speakerDevice.Model());
        }
    }
}
