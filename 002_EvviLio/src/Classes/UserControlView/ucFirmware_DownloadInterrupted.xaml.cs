/*
 * Shows the screen for an interrupted firmware download, offering Retry or Cancel. InitializeView
 * stores the UI service and the state object. On Retry, the target page depends on that object:
 * when it is an IFirmwareInitiate of the ISU interface type, the ISU update page is loaded, and
 * otherwise the general update page is loaded. Either way the same state object is passed on, and
 * Cancel runs the service's close action.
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
    /// Interaction logic for ucFirmware_DownloadInterrupted.xaml
    /// </summary>
    public partial class ucFirmware_DownloadInterrupted : UserControl, IFirmwareUpdateViewItem
    {
        #region Variables
        private IUIService m_uiService;
        private object FirmwareUpdateInterface;
        #endregion

        #region Constructor
        public ucFirmware_DownloadInterrupted()
        {
            InitializeComponent();
        }

        #endregion

        #region Button Handlers
        //retry button click event handle
        private void btnRetry_Click(object sender, RoutedEventArgs e)
        {
            // Hit testing is disabled before choosing the next page, so no second click can start
            // a parallel retry.
            grdButtons.IsHitTestVisible = false;

            FirmwareUpdateViewItem uiViewFlow = FirmwareUpdateViewItem.Firmware_FirmwareUpdate;

            var firmware = FirmwareUpdateInterface as RenviNix.Interfaces.IFirmwareInitiate;

            // If stateData is not an IFirmwareInitiate, firmware is null and the lifted comparison
            // is false, so the general update page stays selected.
            if (firmware?.FIRMWARE_TYPE == (int)RenviNix.Interfaces.FIRMWARE_TYPE.INTERFACE_ISU)
            {
                uiViewFlow = FirmwareUpdateViewItem.Firmware_IsuFirmwareUpdate;
            }

            this.m_uiService.LoadFirmwareUpdateViewItem(uiViewFlow /* TO FIRMWARE UPDATE SCREEN*/, FirmwareUpdateInterface);
        }
        //cancel button click event handle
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
