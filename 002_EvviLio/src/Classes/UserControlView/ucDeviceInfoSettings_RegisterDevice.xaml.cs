/*
 * Shows either a register prompt or a registered confirmation for the selected speaker. The choice
 * is based on the shared DDS_Registration customer record and the speaker's MAC address.
 * InitializeView must supply the device and UI service before the control loads, and the register
 * button starts the registration flow through the UI service.
 */
using System.Windows;
using System.Windows.Controls;
using EvviLio.Common.Enums;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;
using Rallerix.SupportReg;

namespace EvviLio.Classes.UserControlView
{
    /// <summary>
    /// Interaction logic for ucDeviceInfoSettings_RegisterDevice.xaml
    /// </summary>
    public partial class ucDeviceInfoSettings_RegisterDevice : UserControl
    {
        IUIService m_uiService;
        ISpeakerDeviceViewItem m_pDevice;

        public ucDeviceInfoSettings_RegisterDevice()
        {
            InitializeComponent();
        }

        #region ISubView implementation

        public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService, Interfaces.Controller.IControllerBase controllerStateData)
        {
            m_pDevice = selectedDevice;
            m_uiService = uiService;
        }
        
        #endregion

        #region Event Handlers

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Both panels start collapsed, so only one is shown. With no customer the register
            // prompt appears and the MAC check is skipped, since that check is made on the
            // customer.
            this.pnlRegisterDevice.Visibility = Visibility.Collapsed;
            this.pnlDeviceRegistered.Visibility = Visibility.Collapsed;

            if (DDS_Registration.Instance.Customer == null)
            {
                this.pnlRegisterDevice.Visibility = Visibility.Visible;
                return;
            }

            if (DDS_Registration.Instance.Customer.IsDeviceRegistered(m_pDevice.SpeakerDevice.MacAddress) == true)
                this.pnlDeviceRegistered.Visibility = Visibility.Visible;
            else
                this.pnlRegisterDevice.Visibility = Visibility.Visible;
        }

        private void btnRegisterDevice_Click(object sender, RoutedEventArgs e)
        {    
            // The flow begins at its start step with no state object.
            m_uiService.LoadRegisterDeviceViewItem(RegisterDeviceViewItem.RegisterDevice_Start, null);
        }

        #endregion
    }
}
