/*
 * Tells the user that the selected speaker is already registered, naming its model, and closes the
 * device-config flow when Done is pressed. InitializeView stores the UI service and device and
 * records this screen as the current registration state. It must run before Loaded, which reads
 * the device.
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
    /// Interaction logic for ucRegisterDevice_DeviceAlreadyRegistered.xaml
    /// </summary>
    public partial class ucRegisterDevice_DeviceAlreadyRegistered : IRegisterDeviceViewItem
    {
        private IUIService m_uiService;
        private ISpeakerDeviceViewItem speakerDevice;


        public ucRegisterDevice_DeviceAlreadyRegistered()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // If the selected device or its SpeakerDevice is null, this line throws.
            txtBlockBody.Text = string.Format(MainResource.REG_015_01, speakerDevice.SpeakerDevice.Model());
        }

        private void btnDone_Click(object sender, RoutedEventArgs e)
        {
            m_uiService.DeviceConfigCloseAction();
        }

        #region IRegisterDeviceViewItem Members

        public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService, object stateData)
        {
            m_uiService = uiService;
            speakerDevice = selectedDevice;
            m_uiService.CurrentRegistrationState = RegisterDeviceViewItem.RegisterDevice_DeviceAlreadyRegistered;
        }

        #endregion
    }
}
