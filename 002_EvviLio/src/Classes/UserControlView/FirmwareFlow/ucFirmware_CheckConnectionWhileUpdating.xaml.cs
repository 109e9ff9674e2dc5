using System.Windows;
using System.Windows.Controls;
using RenviNix.Interfaces;
using EvviLio.Common.Enums;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;

namespace EvviLio.Classes.UserControlView.FirmwareFlow
{
    /// <summary>
    /// Shown after a network (OTA or ISU) update lost the speaker: asks for its connection to be
    /// checked, then retries on the update screen for that kind of update.
    /// </summary>
    public partial class ucFirmware_CheckConnectionWhileUpdating : UserControl, IFirmwareUpdateViewItem
    {
        private IUIService m_uiService;
        /// <summary>
        /// The update object handed on from LostYourDevice.
        /// </summary>
        private object FirmwareUpdateInterface;

        public ucFirmware_CheckConnectionWhileUpdating()
        {
            InitializeComponent();
        }

        private void btnRetry_Click(object sender, RoutedEventArgs e)
        {
            grdButtons.IsHitTestVisible = false;

            // ISU updates have their own update screen, as in DownloadInterrupted.
            var firmware = FirmwareUpdateInterface as IFirmwareInitiate;
            FirmwareUpdateViewItem uiViewFlow = firmware != null && firmware.FIRMWARE_TYPE == (int)FIRMWARE_TYPE.INTERFACE_ISU
                ? FirmwareUpdateViewItem.Firmware_IsuFirmwareUpdate
                : FirmwareUpdateViewItem.Firmware_FirmwareUpdate;

            m_uiService.LoadFirmwareUpdateViewItem(uiViewFlow, FirmwareUpdateInterface);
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
