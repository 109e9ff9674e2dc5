/*
 * Shows the first registration step. It asks in a three-button message box whether to log in,
 * enter user details, or stop. While that box is open, the control watches speaker discovery so
 * the box closes if the selected device disappears. Any state data it receives is held and passed
 * to whichever step comes next.
 */
#region

using System;
using System.Windows;
using System.Windows.Controls;
using RenviNix.Interfaces;
using EvviLio.Common.Enums;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;
using EvviLio.Resources;

#endregion

namespace EvviLio.Classes.UserControlView
{
    /// <summary>
    ///     Interaction logic for ucRegisterDevice_Start.xaml
    /// </summary>
    public partial class ucRegisterDevice_Start : UserControl, IRegisterDeviceViewItem
    {
        /// <summary>
        /// Compared against lost devices so that only this speaker's loss closes the dialog.
        /// </summary>
        private ISpeakerDevice m_Device;
        private IUIService m_uiService;
        /// <summary>
        /// Passed unchanged to the login or user-details step, so a login view model given back to
        /// this step returns to login intact.
        /// </summary>
        private object heldViewModel;

        public ucRegisterDevice_Start()
        {
            InitializeComponent();
        }

        /// <summary>
        ///     Cancel button clicked - close the registration flow
        /// </summary>

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            m_uiService.DeviceConfigCloseAction();
        }

        /// <summary>
        ///     Next button clicked - ask which registration step to load
        /// </summary>

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            // Listens only while the message box is open; the handler is removed as soon as the
            // box returns a result.
            App.Instance.Model.SpeakerDiscoveryFactory.OnDeviceLost +=
                SpeakerDiscoveryFactoryOnOnDeviceLost;
            
            // The message box returns once a button is chosen or it is closed, so the result
            // drives the switch below.
            ErrorMessageButtons buttonClicked = m_uiService.LoadErrorMessageBox(
                MainResource.REG_001_01, "",MainResource.CTA_019,MainResource.CTA_018,MainResource.CTA_004);


            App.Instance.Model.SpeakerDiscoveryFactory.OnDeviceLost -=
                SpeakerDiscoveryFactoryOnOnDeviceLost;


            switch (buttonClicked)
            {
                // Any other result leaves the user on this step with its buttons still enabled.
                default:
                    break;

                    
                case ErrorMessageButtons.MiddleButton:

                    grdButtons.IsHitTestVisible = false;
                    m_uiService.LoadRegisterDeviceViewItem(RegisterDeviceViewItem.RegisterDevice_Login
                        , heldViewModel);
                    break;

                    
                case ErrorMessageButtons.RightButton:

                    grdButtons.IsHitTestVisible = false;
                    m_uiService.LoadRegisterDeviceViewItem(RegisterDeviceViewItem.RegisterDevice_EnterUserDetails
                        , heldViewModel);
                    break;

                    
                case ErrorMessageButtons.None:

                    // A None result closes the whole configuration flow, not just this step.
                    m_uiService.DeviceConfigCloseAction();
                    break;
            }
           
        }

        private void SpeakerDiscoveryFactoryOnOnDeviceLost(ISpeakerDevice pDevice)
        {
            // Lost events for other speakers are ignored.
            if (m_Device.Equals(pDevice))
            {
                // Unsubscribes before closing so that repeated lost events cannot close the box
                // twice. Dispatcher.Invoke runs the close on this control's UI thread and waits
                // for it.
                App.Instance.Model.SpeakerDiscoveryFactory.OnDeviceLost -=
                    SpeakerDiscoveryFactoryOnOnDeviceLost;
                Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                    () =>
                    {
                        m_uiService.CloseErrorMessageBox();
                    }));
            }
        }

        /// <summary>
        ///     Initialise the view, passed the current state data
        /// </summary>

        public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService, object stateData)
        {
            // Records this step as the current registration state, keeps the speaker to watch, and
            // holds the state data for the next step.
            m_uiService = uiService;
            m_uiService.CurrentRegistrationState = RegisterDeviceViewItem.RegisterDevice_Start;
            m_Device = selectedDevice.SpeakerDevice;
            heldViewModel = stateData;
        }
    }
}
