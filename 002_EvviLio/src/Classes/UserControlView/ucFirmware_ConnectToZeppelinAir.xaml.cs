/*
 * A wizard page with only Cancel and Next. It keeps the UI service and state data passed to
 * InitializeView. Cancel closes the device configuration, and Next asks the UI service to show the
 * turn-off step, passing the same state data on unchanged.
 */
using System.Windows;
using System.Windows.Controls;
using EvviLio.Common;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;

namespace EvviLio.Classes.UserControlView
{
    /// <summary>
    /// Interaction logic for ucFirmware_ConnectToZeppelinAir.xaml
    /// </summary>
    public partial class ucFirmware_ConnectToZeppelinAir : UserControl, IFirmwareUpdateViewItem
    {
        private IUIService m_uiService;
        private object passedStateData;

        public ucFirmware_ConnectToZeppelinAir()
        {
            this.InitializeComponent();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            m_uiService.DeviceConfigCloseAction();
            // Disabling hit testing on the button grid after either click stops a second click
            // from starting another navigation.
            grdButtons.IsHitTestVisible = false;
        }

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            m_uiService.LoadFirmwareUpdateViewItem(Common.Enums.FirmwareUpdateViewItem.Firmware_TurnOffZeppelinAir, passedStateData);
            grdButtons.IsHitTestVisible = false;
        }

        public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService, object stateData)
        {
            m_uiService = uiService;
            passedStateData = stateData;
        }
    }
}
