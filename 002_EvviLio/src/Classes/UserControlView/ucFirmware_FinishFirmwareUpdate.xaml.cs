/*
 * Opens a firmware update by building the update interface that later pages use. InitializeView
 * sets the support link text and wraps stateData in a USB update object for USB-connected
 * speakers, or an over-the-air one otherwise. Start on mains power goes straight to the update
 * page with that object. On battery it shows an error message, listening for a plug-in event and
 * polling for power only while the message call runs.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using log4net;
using RenviNix.Classes;
using RenviNix.Interfaces;
using EvviLio.ClassExtentions;
using EvviLio.Classes.Controller;
using EvviLio.Common.Enums;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;
using EvviLio.Resources;
using DdsBase.Portable;
using System;
using log4net.Appender;

namespace EvviLio.Classes.UserControlView
{
    /// <summary>
    /// User can click start to DOWNLOAD (Connected to mains) - FirmwareUpdate.cs screen and start firmware update process
    /// If runnning on battery - Error - PLUG IN YOUR COMPUTER & try again...
    /// </summary>
    public partial class ucFirmware_FinishFirmwareUpdate : UserControl, IFirmwareUpdateViewItem
    {
        private IUIService m_uiService;
        private IFirmwareInitiate _firmwareUpdateInterface;
        /// <summary>
        /// Created once in the constructor and used only to build the support URL in
        /// InitializeView.
        /// </summary>
        private readonly IDdsBase _ddsBase;

        public ucFirmware_FinishFirmwareUpdate()
        {
            InitializeComponent();

            IDdsProvider provider = new DdsProvider();
            _ddsBase = provider.GetDdsBase();
        }

        //start button click event handle
        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            // Polling starts and the ComputerPluggedIn handler is attached just before the message
            // box, and both are undone as soon as LoadErrorMessageBox returns.
            if (PowerStatusController.OnBatteryPower)
            {
                PowerStatusController.DevicePluggedInDetected += new System.EventHandler(ComputerPluggedIn);
                PowerStatusController.BeginPollingForPower();

                m_uiService.LoadErrorMessageBox(MainResource.FMW_016_01, MainResource.FMW_016_02, MainResource.CTA_004, "", "");
                // Removing a newly built delegate works because delegates compare equal when they
                // share the same target and method.
                PowerStatusController.DevicePluggedInDetected -= new System.EventHandler(ComputerPluggedIn);
                PowerStatusController.StopPollingForPower();
            }
            else
            {
                grdButtons.IsHitTestVisible = false;
                m_uiService.LoadFirmwareUpdateViewItem(FirmwareUpdateViewItem.Firmware_FirmwareUpdate, _firmwareUpdateInterface);
            }
        }

        //close button click event handle
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            grdButtons.IsHitTestVisible = false;
            m_uiService.DeviceConfigCloseAction();
        }

        //computer plugged in event handle
        private void ComputerPluggedIn(object sender, System.EventArgs e)
        {
            grdButtons.IsHitTestVisible = false;
            // Navigates first, then stops polling and detaches itself, so the plug-in event cannot
            // trigger this page load twice.
            m_uiService.LoadFirmwareUpdateViewItem(FirmwareUpdateViewItem.Firmware_FirmwareUpdate /* TO FIRMWARE UPDATE SCREEN*/, _firmwareUpdateInterface);
            PowerStatusController.StopPollingForPower();
            PowerStatusController.DevicePluggedInDetected -= new System.EventHandler(ComputerPluggedIn);
        }



        #region Interface Implement
        //the interface of starting viw
        public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService, object stateData)
        {
            m_uiService = uiService;
            // The support URL carries the speaker's product code as the "model" parameter and is
            // inserted into the FMW_001_03 text.
            TCLinkLabelControl.Text = string.Format(MainResource.FMW_001_03, _ddsBase.GetSupportUrl("support", new Dictionary<string, string> { { "model", selectedDevice.SpeakerDevice.ProductCode() } }));

            // USB connections get a USB update object, and every other connection type gets an
            // over-the-air object built from the device. Both carry stateData as SpeakerPackage.
            if (selectedDevice.SpeakerDevice.ConnectionType == RenviNix.Interfaces.SpeakerConnectionType.UsbConnection)
            {
                _firmwareUpdateInterface = new SpeakerInterface_USBFirmwareUpdate() { SpeakerPackage = stateData };
            }
            else
            {
                _firmwareUpdateInterface = new SpeakerInterface_OTAFirmwareUpdate(selectedDevice.SpeakerDevice) { SpeakerPackage = stateData };
            }
        }
        #endregion
    }
}
