/*
 * Handles the login step of a device-registration flow. InitializeView must run before the control
 * loads, because it chooses or builds the view model that Loaded and every handler use. A login
 * click calls SignIn on the DDS_Registration singleton, and the outcome comes back through its
 * finished or failed events. This control listens to those events only between Loaded and
 * Unloaded. FinishedSignIn starts synchronization and moves to the device step or the
 * already-registered step. FailedSignIn highlights the fields, offers a retry, or moves to the
 * could-not-register step.
 */
#region

using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EvviLio.Classes.ViewModel;
using EvviLio.Common;
using EvviLio.Common.Enums;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;
using EvviLio.Resources;
using Rallerix.SupportReg;
using Logger.Core;

#endregion

namespace EvviLio.Classes.UserControlView
{
    /// <summary>
    ///     Interaction logic for ucRegisterDevice_Login.xaml
    /// </summary>
    public partial class ucRegisterDevice_Login : UserControl, IRegisterDeviceViewItem
    {
        private readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// True while the pointer is over the back button. The email lost-focus handler reads it so
        /// that clicking Back with a bad email does not open the error dialog.
        /// </summary>
        private bool _mouseInBack;
        /// <summary>
        /// Set in InitializeView and used for every navigation and message box.
        /// </summary>
        private IUIService m_uiService;
        /// <summary>
        /// Its MAC address decides which step follows a successful sign-in.
        /// </summary>
        private ISpeakerDeviceViewItem speakerDevice;
        private vmRegisterDevice_Login ViewModel;

        public ucRegisterDevice_Login()
        {
            InitializeComponent();
            _mouseInBack = false;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // DDS_Registration is a singleton that outlives this control, so these handlers are
            // removed again in UserControl_Unloaded.
            DDS_Registration.Instance.FinishedRegistrationEvent += FinishedSignIn;
            DDS_Registration.Instance.FailedRegistrationEvent += FailedSignIn;


            // Clears any error highlight on the email and password fields carried over in a reused
            // view model.
            ViewModel.EmailBackgroundVisibility = false;
            ViewModel.PasswordBackgroundVisibility = false;

            btnBack.MouseEnter += (enterSender, enterE) => _mouseInBack = true;
            btnBack.MouseLeave += (leaveSender, leaveE) => _mouseInBack = false;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            DDS_Registration.Instance.FinishedRegistrationEvent -= FinishedSignIn;
            DDS_Registration.Instance.FailedRegistrationEvent -= FailedSignIn;
        }

        private void LoginPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // The password lives only in the PasswordBox, so the view model is told just whether
            // one is present, and the password highlight is cleared on each edit.
            ViewModel.PasswordEntered = !string.IsNullOrEmpty(LoginPassword.Password);
            ViewModel.PasswordBackgroundVisibility = false;
        }

        private void ForgotPasswordLbl_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Passes the typed email so the forgot-password step can start with it.
            m_uiService.LoadRegisterDeviceViewItem(
                RegisterDeviceViewItem.RegisterDevice_ForgotPassword, ViewModel.EmailAddress);
        }

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            // Blocks further clicks while the next view loads. The view model goes to the start
            // step, which hands it back when the user returns to login.
            grdButtons.IsHitTestVisible = false;
            m_uiService.LoadRegisterDeviceViewItem(RegisterDeviceViewItem.RegisterDevice_Start, ViewModel);
        }

        private void btnLogin_Click(object sender, RoutedEventArgs e)
        {
            // The loader is hidden again in FinishedSignIn or FailedSignIn.
            ViewModel.ShowLoader = true;
            RunSignIn();
        }

        private void EmailTextBox_OnLostFocus(object sender, RoutedEventArgs e)
        {
            // Make sure there is something in the textfield
            if (string.IsNullOrWhiteSpace(ViewModel.EmailAddress))
                return;

            // If the entered email is valid, return
            if (vmRegisterDevice_Login.EmailIsValid(ViewModel.EmailAddress))
                return;

            // Run dialog box only if mouse isnt within Back Button
            if (!_mouseInBack)
            {
                m_uiService.LoadErrorMessageBox(
                    MainResource.EDT_010_01, MainResource.REG_018_01, MainResource.CTA_012);
            }

            // The field is highlighted even when the dialog is suppressed.
            ViewModel.EmailBackgroundVisibility = true;
        }

        public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService, object stateData)
        {
            m_uiService = uiService;
            speakerDevice = selectedDevice;
            m_uiService.CurrentRegistrationState = RegisterDeviceViewItem.RegisterDevice_Login;

            // 0 means no state or an unrecognised type, 1 a login view model, 2 a forgot-password
            // view model. The exact type is compared, so a subclass counts as 0.
            var stateDataType = 0;

            if (stateData != null)
            {
                stateDataType = stateData.GetType() == typeof(vmRegisterDevice_Login) ? 1 : stateDataType;
                stateDataType = stateData.GetType() == typeof(vmRegisterDevice_ForgotPassword) ? 2 : stateDataType;
            }

            switch (stateDataType)
            {
                default:
                    SetupViewModel();
                    break;
                case 1:
                    // The returned login view model is reused as it is. PasswordEntered is
                    // recomputed because the password is kept in the box, not in the view model.
                    ViewModel = (vmRegisterDevice_Login)stateData;
                    ViewModel.PasswordEntered = !string.IsNullOrEmpty(LoginPassword.Password);
                    break;
                case 2: // Forgot password
                    SetupViewModel();

                    // A stored customer email from SetupViewModel takes priority; the
                    // forgot-password email is used only when none was loaded.
                    if (string.IsNullOrWhiteSpace(ViewModel.EmailAddress))
                    {
                        var vm = (vmRegisterDevice_ForgotPassword)stateData;
                        ViewModel.EmailAddress = vm.EmailAddress;
                    }

                    break;
            }

            DataContext = ViewModel;
        }

        private void SetupViewModel()
        {
            // Starts from a new view model, prefilling both email and password when a customer has
            // already signed in.
            ViewModel = new vmRegisterDevice_Login();

            // Check if user has logged in before
            if (DDS_Registration.Instance != null && DDS_Registration.Instance.Customer != null)
            {
                ViewModel.EmailAddress = DDS_Registration.Instance.Customer.Email;
                LoginPassword.Password = DDS_Registration.Instance.Customer.Password;
            }
        }

        private void RunSignIn()
        {
            // Returns nothing useful here; the result arrives later through FinishedSignIn or
            // FailedSignIn.
            DDS_Registration.Instance.SignIn(ViewModel.EmailAddress, LoginPassword.Password);
        }

        private void FinishedSignIn(object sender, DdsRegistrationEventArgs e)
        {
            DDS_Registration.Instance.BeginSynchronizing();

            ViewModel.ShowLoader = false;

            // A device whose MAC address is already on the customer's account goes to the
            // already-registered step instead of the registration step.
            if (DDS_Registration.Instance.Customer.IsDeviceRegistered(speakerDevice.SpeakerDevice.MacAddress))
            {
                m_uiService.LoadRegisterDeviceViewItem(
                    RegisterDeviceViewItem.RegisterDevice_DeviceAlreadyRegistered);
            }
            else
            {
                m_uiService.LoadRegisterDeviceViewItem(RegisterDeviceViewItem.RegisterDevice_Device);
            }
        }

        private void FailedSignIn(object sender, DdsRegistrationEventArgs e)
        {
            // Logs the response code before deciding which message or step to show.
            _log.ErrorFormat("FailedSignIn:: Response code {0}", e.code);
            ViewModel.ShowLoader = false;

            switch (e.code)
            {
                // No username or incorrect email address
                case ResponseCode.SignInResponse_NoUserName:
                case ResponseCode.SignInResponse_EmailNotAvailable:
                case ResponseCode.SignInResponse_PasswordTooShort:
                    // These three codes are treated as bad credentials, so both fields are
                    // highlighted and the user stays on this view to correct them.
                    ViewModel.PasswordBackgroundVisibility = true;
                    ViewModel.EmailBackgroundVisibility = true;
                    m_uiService.LoadErrorMessageBox(
                        MainResource.EDT_010_01, MainResource.REG_006_02, MainResource.CTA_012);
                    break;

                case ResponseCode.SignInResponse_FailedConnection:
                // The message box returns the button pressed; only the middle button is treated as
                // a retry.
                var response=    m_uiService.LoadErrorMessageBox(
                        MainResource.EDT_010_01, MainResource.REG_014_01,MainResource.CTA_004, MainResource.CTA_025);
                if (response != ErrorMessageButtons.MiddleButton)
                {
                    // No
                    m_uiService.LoadRegisterDeviceViewItem(
                        RegisterDeviceViewItem.RegisterDevice_CouldNotRegister, ViewModel);
                }
                else
                {
                    // Yes
                    // Run sign in again to try connecting
                    ViewModel.ShowLoader = true;
                    // The retry goes through SignIn again, so another failure re-enters this
                    // handler. The prompt repeats until the user declines or the sign-in ends
                    // another way.
                    RunSignIn();
                    
                }
                    break;

                default:
                    // Any other response code leaves login and passes the view model on.
                    m_uiService.LoadRegisterDeviceViewItem(
                        RegisterDeviceViewItem.RegisterDevice_CouldNotRegister, ViewModel);
                    break;
            }
        }
    }
}
