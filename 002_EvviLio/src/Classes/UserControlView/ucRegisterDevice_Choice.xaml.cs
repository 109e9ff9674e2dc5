/*
 * Lets the user choose between registering the device and skipping registration. Skipping loads
 * the next device-config setup view, and registering loads the first registration view.
 * InitializeView must run before either button is used, because it stores the UI service and
 * records this screen as the current registration state.
 */
using System.Windows;
using System.Windows.Controls;
using EvviLio.ClassExtentions;
using EvviLio.Classes.Controller;
using EvviLio.Common.Enums;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;
using EvviLio.Resources;


namespace EvviLio.Classes.UserControlView
{
    /// <summary>
    /// Interaction logic for ucRegisterDevice_Choice.xaml
    /// </summary>
    public partial class ucRegisterDevice_Choice : IRegisterDeviceViewItem
    {
        private IUIService m_uiService;

        public ucRegisterDevice_Choice()
        {
            InitializeComponent();
        }

        private void btnNoThanks_Click(object sender, RoutedEventArgs e)
        {
            // Disabling hit testing on the button grid keeps a second click from asking the UI
            // service for another view while this one is replaced.
            grdButtons.IsHitTestVisible = false;

            // The fuck out! We don't like registration around here
            m_uiService.LoadDeviceConfigViewItem(DeviceConfigViewItem.AddDeviceSetup_UsingAirPlay, null);
        }

        private void btnRegister_Click(object sender, RoutedEventArgs e)
        {
            grdButtons.IsHitTestVisible = false;

            // This dude wants to register yo
            m_uiService.LoadRegisterDeviceViewItem(RegisterDeviceViewItem.RegisterDevice_Start, null);
        }
        #region IRegisterDeviceViewItem Members

        public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService, object stateData)
        {
            m_uiService = uiService;
            m_uiService.CurrentRegistrationState = RegisterDeviceViewItem.RegisterDevice_Choice;
        }

        #endregion
    }
}
