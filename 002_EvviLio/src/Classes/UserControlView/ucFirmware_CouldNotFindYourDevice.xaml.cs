/*
 * Shows the screen for a device that could not be found, offering Retry or Cancel. InitializeView
 * keeps the UI service and the state object handed in. Retry passes that same object unchanged to
 * the general firmware update page, so the update restarts with the data it had, while Cancel runs
 * the service's close action. Both buttons then disable hit testing on their grid to stop repeated
 * clicks.
 */
using System.Windows;
using System.Windows.Controls;
using EvviLio.Common.Enums;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;
using DdsBase.Portable;
using log4net;

namespace EvviLio.Classes.UserControlView
{
    /// <summary>
    /// Interaction logic for ucFirmware_CouldNotFindYourDevice.xaml
    /// </summary>
    public partial class ucFirmware_CouldNotFindYourDevice : UserControl, IFirmwareUpdateViewItem
    {
        #region Variables
        private IUIService m_uiService;
        /// <summary>
        /// An opaque state object from InitializeView that is never inspected here, only passed
        /// back on Retry.
        /// </summary>
        private object FirmwareUpdateInterface;
        #endregion

        #region Constructor
        public ucFirmware_CouldNotFindYourDevice()
        {
            InitializeComponent();
        }

        #endregion

        #region Button Handlers

        //retry button clicked event handle
        private void btnRetry_Click(object sender, RoutedEventArgs e)
        {
            m_uiService.LoadFirmwareUpdateViewItem(FirmwareUpdateViewItem.Firmware_FirmwareUpdate /* TO FIRMWARE UPDATE SCREEN*/, FirmwareUpdateInterface);
            grdButtons.IsHitTestVisible = false;
        }

        //cancel button clicked event handle
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            m_uiService.DeviceConfigCloseAction();
            grdButtons.IsHitTestVisible = false;
        }

        #endregion



        #region Interface Implement
        //the interface of initialze the view
        public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService, object stateData)
        {
            m_uiService = uiService;

            FirmwareUpdateInterface = stateData;
        }
        #endregion
    }
}
