/*
 * Shows the step after a password has been sent. It either closes the device configuration or
 * returns to login with the state data it was given, passed on unchanged.
 */
#region

using System.Windows;
using System.Windows.Controls;
using EvviLio.Common.Enums;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;

#endregion

namespace EvviLio.Classes.UserControlView
{
    /// <summary>
    ///     Interaction logic for ucRegisterDevice_SentPassword.xaml
    /// </summary>
    public partial class ucRegisterDevice_SentPassword : UserControl, IRegisterDeviceViewItem
    {
        private IUIService m_uiService;
        /// <summary>
        /// Opaque state from the previous step, handed straight to the login step.
        /// </summary>
        private object ViewModel;

        public ucRegisterDevice_SentPassword()
        {
            InitializeComponent();
        }

        private void btnDevices_Click(object sender, RoutedEventArgs e)
        {
            // Disables the buttons so a second click cannot start another navigation.
            grdButtons.IsHitTestVisible = false;
            m_uiService.DeviceConfigCloseAction();
        }

        private void btnLogIn_Click(object sender, RoutedEventArgs e)
        {
            grdButtons.IsHitTestVisible = false;
            m_uiService.LoadRegisterDeviceViewItem(RegisterDeviceViewItem.RegisterDevice_Login, ViewModel);
        }

        public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService, object stateData)
        {
            m_uiService = uiService;
            m_uiService.CurrentRegistrationState = RegisterDeviceViewItem.RegisterDevice_SentPassword;
            ViewModel = stateData;
        }
    }
}
