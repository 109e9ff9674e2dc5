/*
 * Requests a forgotten-password email for the address held in its view model and routes the
 * result. The view model is created before InitializeComponent, and InitializeView fills in the
 * email when the state data is a string. Submit calls the registration singleton. The handlers
 * attached while the control is loaded then load the sent-password view, offer a retry, report a
 * missing email or load the could-not-register view.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using EvviLio.Classes.ViewModel;
using EvviLio.Common.Enums;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;
using EvviLio.Resources;
using Rallerix.SupportReg;
using Logger.Core;

namespace EvviLio.Classes.UserControlView
{
  /// <summary>
  /// Interaction logic for ucRegisterDevice_ForgotPassword.xaml
  /// </summary>
  public partial class ucRegisterDevice_ForgotPassword : UserControl, IRegisterDeviceViewItem
  {
    private readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    private IUIService m_uiService;
    private vmRegisterDevice_ForgotPassword ViewModel;

    #region Constructors
    public ucRegisterDevice_ForgotPassword()
    {
      ViewModel = new vmRegisterDevice_ForgotPassword();
      DataContext = ViewModel;
      InitializeComponent();
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
      DDS_Registration.Instance.FinishedForgottenPasswordEvent += FinishedForgottenPassword;
      // Listens to the singleton's general failure event, so any failure raised there while this
      // view is loaded is handled as a forgotten-password failure.
      DDS_Registration.Instance.FailedRegistrationEvent += FailedForgottenPassword;

    }
    
    private void UserControl_Unloaded(object sender, RoutedEventArgs e)
    {
      DDS_Registration.Instance.FinishedForgottenPasswordEvent -= FinishedForgottenPassword;
      DDS_Registration.Instance.FailedRegistrationEvent -= FailedForgottenPassword;
    }
    #endregion

    #region Commands

    private void btnBack_Click(object sender, RoutedEventArgs e)
    {
      grdButtons.IsHitTestVisible = false;
      // Blocks further clicks and hands the view model back to the login view as state data.
      m_uiService.LoadRegisterDeviceViewItem(RegisterDeviceViewItem.RegisterDevice_Login, ViewModel);
    }

    private void btnSubmit_Click(object sender, RoutedEventArgs e)
    {
      RunForgotPassword();
    }

    #endregion

    #region View Item Initialisation

    public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService, object stateData)
    {
      m_uiService = uiService;
      m_uiService.CurrentRegistrationState = RegisterDeviceViewItem.RegisterDevice_ForgotPassword;
      // Null or non-string state data gives an empty address; for example, passing a view model
      // object yields "".
      ViewModel.EmailAddress = stateData != null ? stateData.GetType() == typeof (string) ? (string) stateData : "" : "";
    }
    #endregion

    #region DDS Service Calls

    private void RunForgotPassword()
    {
      // Stays on until one of the two result handlers clears it.
      ViewModel.ShowLoader = true;
      DDS_Registration.Instance.ForgotPassword(ViewModel.EmailAddress);
    }

    private void FinishedForgottenPassword(object sender, DdsRegistrationEventArgs e)
    {
      ViewModel.ShowLoader = false;
      m_uiService.LoadRegisterDeviceViewItem(RegisterDeviceViewItem.RegisterDevice_SentPassword, ViewModel);
    }

    private void FailedForgottenPassword(object sender, DdsRegistrationEventArgs e)
    {
      _log.ErrorFormat("FailedForgottenPassword:: Response code {0}", e.code);
      ViewModel.ShowLoader = false;
      switch (e.code)
      {
        case ResponseCode.NONE:
          // The middle button resends the request; any other choice leaves the user on this view.
          if (m_uiService.LoadErrorMessageBox(MainResource.EDT_010_01, MainResource.REG_014_01, MainResource.CTA_004, MainResource.CTA_025) == ErrorMessageButtons.MiddleButton)
          {
            RunForgotPassword();
          }
          break;
        case ResponseCode.NON_EXISTING_EMAIL:
          m_uiService.LoadErrorMessageBox(MainResource.REG_008_01, MainResource.REG_008_02, MainResource.CTA_012, "");
          // Records the rejected address in ExistingEmail after the message has been shown.
          ViewModel.ExistingEmail = ViewModel.EmailAddress;
          break;
        default:
          // Passes the email address, not the view model, as state data to the could-not-register
          // view.
          m_uiService.LoadRegisterDeviceViewItem(RegisterDeviceViewItem.RegisterDevice_CouldNotRegister, ViewModel.EmailAddress);
          break;
      }
    }
    #endregion
  }
}
