using System.Windows;
using System.Windows.Controls;
using EvviLio.Common.Enums;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;
using RenviNix.Classes;
using log4net;
using DdsBase.Portable;

namespace EvviLio.Classes.UserControlView
{
    /// <summary>
    /// Used if checksum check fails on downloaded firmware
    /// - Give user option to download firmware again or Cancel process
    /// </summary>
    public partial class ucFirmware_FileCorrupt : UserControl, IFirmwareUpdateViewItem
    {
        private IUIService m_uiService;
        /// <summary>
        /// State from InitializeView, passed back unchanged so a retry runs with the same firmware
        /// context.
        /// </summary>
        private object FirmwareUpdateInterface;

        public ucFirmware_FileCorrupt()
        {
            InitializeComponent();
        }

        //retry button click event handle
        private void btnRetry_Click(object sender, RoutedEventArgs e)
        {
            // Retry returns to the standard update screen with the stored state.
            m_uiService.LoadFirmwareUpdateViewItem(FirmwareUpdateViewItem.Firmware_FirmwareUpdate /* TO FIRMWARE UPDATE SCREEN*/, FirmwareUpdateInterface);
            grdButtons.IsHitTestVisible = false;
        }
        //cancel button click event handle
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // 1. BACK TO START SCREEN -> HANDLES DEPENDING ON WHETHER THIS IS A 'FIRST' TIME BOOT UP OR A NEW DEVICE PNP FROM RUNNING SETUP
            m_uiService.DeviceConfigCloseAction();
            // Blocks further clicks while the close action runs.
            grdButtons.IsHitTestVisible = false;
        }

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
