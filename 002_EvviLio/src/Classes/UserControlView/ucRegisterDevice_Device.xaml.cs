/*
 * Registers the selected speaker by its MAC address and routes to the next registration view based
 * on the outcome. InitializeView must run before Loaded, because Loaded reads the stored device to
 * fill in the message. The result does not come back from the call. It arrives later through the
 * finished and failed events, which are subscribed while the control is loaded and removed when it
 * unloads.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Rallerix.SupportReg;
using EvviLio.ClassExtentions;
using EvviLio.Classes.Controller;
using EvviLio.Common.Enums;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;
using EvviLio.Resources;
using Logger.Core;


namespace EvviLio.Classes.UserControlView
{
    /// <summary>
    /// Interaction logic for ucRegisterDevice_Device.xaml
    /// </summary>
    public partial class ucRegisterDevice_Device : IRegisterDeviceViewItem
    {
        private readonly ILog _log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        private ISpeakerDeviceViewItem m_pDevice;
        private IUIService m_uiService;

        public ucRegisterDevice_Device()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // These handlers are the only route by which the outcome of RunRegisterDevice reaches
            // this view.
            CustomerRegistration.FinishedRegisterDeviceEvent += FinishedRegisterDevice;
            CustomerRegistration.FailedRegisterDeviceEvent += FailedRegisterDevice;

            lblMessage1.Text = string.Format(MainResource.REG_010_02, m_pDevice.SpeakerDevice.Model());
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Without removing the handlers, later registration results would still reach this
            // control after it has been replaced.
            CustomerRegistration.FinishedRegisterDeviceEvent -= FinishedRegisterDevice;
            CustomerRegistration.FailedRegisterDeviceEvent -= FailedRegisterDevice;
        }

        private void btnSubmit_Click(object sender, RoutedEventArgs e)
        {
            // Turn on the little loader icon
            btnSubmit.Visibility = Visibility.Hidden;
            loaderIcon.Visibility = Visibility.Visible;

            // Now, go talk about the device
            RunRegisterDevice();
        }

        #region IRegisterDeviceViewItem Members

        public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService, object stateData)
        {
            m_pDevice = selectedDevice;
            m_uiService = uiService;
            m_uiService.CurrentRegistrationState = RegisterDeviceViewItem.RegisterDevice_Device;
        }

        #endregion

        private void RunRegisterDevice()
        {
            DateTime dateTimeDate = DateTime.Today.Date;
            // The result is today's date at midnight, after a round trip through the current
            // culture's short-date text.
            dateTimeDate = DateTime.Parse(dateTimeDate.ToShortDateString());

            // Nothing is returned here. Success or failure is reported through
            // FinishedRegisterDevice or FailedRegisterDevice.
            DDS_Registration.Instance.Customer.RegisterDevice(m_pDevice.SpeakerDevice.MacAddress, dateTimeDate, null);
        }

        private void FinishedRegisterDevice(object sender, DdsRegistrationEventArgs e)
        {
            // Synchronizing starts before the success view loads.
            DDS_Registration.Instance.BeginSynchronizing();
            m_uiService.LoadRegisterDeviceViewItem(RegisterDeviceViewItem.RegisterDevice_Successful, null);
        }

        private void FailedRegisterDevice(object sender, DdsRegistrationEventArgs e)
        {
            _log.ErrorFormat("FailedRegisterDevice:: Response code {0}", e.code);
            // NoError still arrives as a failure, so it gets a retry prompt. The middle button
            // calls RunRegisterDevice again with the loader still showing, and any other button
            // goes to the could-not-register view. serialNumberNotFound leads to the
            // device-not-found view. Every other code goes to the could-not-register view.
            switch (e.code)
            {
                case ResponseCode.NoError:
                    {
                        // Show a message box challenging the user to try again
                        ErrorMessageButtons result = m_uiService.LoadErrorMessageBox(MainResource.EDT_010_01,
                                                                                     MainResource.REG_014_01,
                                                                                     MainResource.CTA_004,
                                                                                     MainResource.CTA_025);
                        // Retry the connection
                        if (result == ErrorMessageButtons.MiddleButton)
                            RunRegisterDevice();
                        else
                            m_uiService.LoadRegisterDeviceViewItem(RegisterDeviceViewItem.RegisterDevice_CouldNotRegister, null);

                        break;
                    }
                case ResponseCode.serialNumberNotFound:
                    m_uiService.LoadRegisterDeviceViewItem(RegisterDeviceViewItem.RegisterDevice_DeviceNotFound, null);
                    break;
                default:
                    m_uiService.LoadRegisterDeviceViewItem(RegisterDeviceViewItem.RegisterDevice_CouldNotRegister, null);
                    break;
            }
        }
    }
}
