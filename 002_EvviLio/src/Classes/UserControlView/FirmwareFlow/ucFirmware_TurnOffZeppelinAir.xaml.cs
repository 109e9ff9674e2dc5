/*
 * Asks the user to turn off the speaker as one step of the firmware flow. The stateData given to
 * InitializeView is kept and forwarded unchanged to the DFU-mode view when Next is clicked. Cancel
 * closes device configuration instead.
 */
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;
using EvviLio.Resources;
using System;
using System.Windows;
using System.Windows.Controls;
using EvviLio.Common.Enums;

namespace EvviLio.Classes.UserControlView.FirmwareFlow
{
	public partial class ucFirmware_TurnOffZeppelinAir : UserControl, IFirmwareUpdateViewItem
    {
        private IUIService m_uiService;
	    private Object _passedStateData;

        public ucFirmware_TurnOffZeppelinAir()
        {
            InitializeComponent();
        }

        private void BtnCancel_OnClick(object sender, RoutedEventArgs e)
        {
            // Turning off hit testing on the button grid blocks any further click once one choice
            // has been made.
            grdButtons.IsHitTestVisible = false;
            m_uiService.DeviceConfigCloseAction();
        }


        private void BtnNext_OnClick(object sender, RoutedEventArgs e)
        {
            grdButtons.IsHitTestVisible = false;
            m_uiService.LoadFirmwareUpdateViewItem(FirmwareUpdateViewItem.Firmware_SetToDFUMode, _passedStateData);
        }


        public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService, object stateData)
        {
            m_uiService = uiService;
            _passedStateData = stateData;
        }
    }
}
