/*
 * Shown after a registration attempt fails, offering a retry or registering later. InitializeView
 * keeps the state data it was given. Retry reloads the registration view that the UI service holds
 * as current and passes that data back. Register Later closes the device-config flow.
 */
using System.Windows;
using System.Windows.Controls;
using RenviNix.Interfaces;
using EvviLio.ClassExtentions;
using EvviLio.Classes.Controller;
using EvviLio.Common.Enums;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;
using EvviLio.Resources;


namespace EvviLio.Classes.UserControlView
{
    /// <summary>
    /// Interaction logic for ucRegisterDevice_CouldNotRegister.xaml
    /// </summary>
    public partial class ucRegisterDevice_CouldNotRegister : IRegisterDeviceViewItem
    {
        private IUIService m_uiService;
        private object _previousStateData;

        public ucRegisterDevice_CouldNotRegister()
        {
            InitializeComponent();
        }

        private void btnRetry_Click(object sender, RoutedEventArgs e)
        {
            grdButtons.IsHitTestVisible = false;

            // This view never sets CurrentRegistrationState itself, so the value here is whatever
            // the registration view shown before it wrote in its own InitializeView.
            m_uiService.LoadRegisterDeviceViewItem(m_uiService.CurrentRegistrationState, _previousStateData);
        }

        private void btnRegisterLater_Click(object sender, RoutedEventArgs e)
        {
            grdButtons.IsHitTestVisible = false;

            m_uiService.DeviceConfigCloseAction();
        }

        #region IRegisterDeviceViewItem Members

        public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService, object stateData)
        {
            m_uiService = uiService;
            _previousStateData = stateData;
        }

        #endregion
    }
}
