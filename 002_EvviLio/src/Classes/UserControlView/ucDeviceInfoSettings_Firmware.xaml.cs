/*
 * Shows one of two firmware panels for the device given to InitializeView: one when newer firmware
 * is available, the other when it is not. InitializeView has to run before the Loaded event, since
 * the handler reads the stored device.
 */
using System.Windows;
using System.Windows.Controls;
using EvviLio.ClassExtentions;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;

namespace EvviLio.Classes.UserControlView
{
    /// <summary>
    /// Interaction logic for ucDeviceInfoSettings_Firmware.xaml
    /// </summary>
    public partial class ucDeviceInfoSettings_Firmware : UserControl
    {
        ISpeakerDeviceViewItem m_pDevice;

        public ucDeviceInfoSettings_Firmware()
        {
            InitializeComponent();
        }

        #region ISubView implementation

        public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService, Interfaces.Controller.IControllerBase controllerStateData)
        {
            m_pDevice = selectedDevice;
        }

        #endregion

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Both panels are collapsed first, so only the one chosen below ends up visible. Any
            // result other than true counts as up to date.
            this.pnlFirmwareIsUpToDate.Visibility = Visibility.Collapsed;
            this.pnlFirmwareIsAvailable.Visibility = Visibility.Collapsed;

            if (m_pDevice.SpeakerDevice.NewerFirmwareAvailable() == true) this.pnlFirmwareIsAvailable.Visibility = Visibility.Visible;
            else this.pnlFirmwareIsUpToDate.Visibility = Visibility.Visible;
        }
    } 
}
