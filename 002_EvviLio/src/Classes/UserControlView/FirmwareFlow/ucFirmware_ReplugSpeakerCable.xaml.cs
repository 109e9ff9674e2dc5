using System.Windows;
using System.Windows.Controls;
using EvviLio.Common.Enums;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;

namespace EvviLio.Classes.UserControlView.FirmwareFlow
{
    /// <summary>
    /// Shown after a USB update lost the speaker: asks for the cable to be plugged in again, then
    /// retries the update with the same update object.
    /// </summary>
    public partial class ucFirmware_ReplugSpeakerCable : UserControl, IFirmwareUpdateViewItem
    {
        private IUIService m_uiService;
        /// <summary>
        /// The USB update object handed on from LostYourDevice.
        /// </summary>
        private object FirmwareUpdateInterface;

        public ucFirmware_ReplugSpeakerCable()
        {
            InitializeComponent();
        }

        private void btnRetry_Click(object sender, RoutedEventArgs e)
        {
            grdButtons.IsHitTestVisible = false;
            m_uiService.LoadFirmwareUpdateViewItem(FirmwareUpdateViewItem.Firmware_FirmwareUpdate, FirmwareUpdateInterface);
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            grdButtons.IsHitTestVisible = false;
            m_uiService.DeviceConfigCloseAction();
        }

        public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService, object stateData)
        {
            m_uiService = uiService;
            FirmwareUpdateInterface = stateData;
        }
    }
}
