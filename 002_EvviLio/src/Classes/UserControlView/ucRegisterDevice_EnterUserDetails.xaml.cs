/*
 * Collects email, password, name and country for customer registration, checking email and
 * password on focus loss and again on Next, then hands them to the registration singleton and
 * waits for its finished or failed event. InitializeView must run before Loaded, because it
 * creates the view model that every handler reads. Loaded subscribes to the registration events
 * and Unloaded removes them. Success starts synchronizing and moves to the device step. Failure
 * shows an error box, goes to login, or shows the could-not-register view, depending on the
 * response code.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using Logger.Core;

using EvviLio.Interfaces.View;
using EvviLio.CustomUIControls;
using EvviLio.Classes.ViewModel;
using EvviLio.Common.Enums;
using EvviLio.Resources;

namespace EvviLio.Classes.UserControlView
{
	public partial class ucRegisterDevice_EnterUserDetails : UserControl, IRegisterDeviceViewItem
	{
		private Interfaces.IUIService m_uiService;
		/// <summary>
		/// Bound as DataContext and passed on to the start and could-not-register views, so the
		/// entered values travel with navigation.
		/// </summary>
		private Classes.ViewModel.vmRegisterDevice_EnterUserDetail ViewModel;

		/// <summary>
		/// True while the pointer is over the left (Back) button; focus-loss checks then skip the
		/// error box, so leaving a bad field to go back shows no popup first.
		/// </summary>
		private bool _mouseInBack;

		private readonly ILog _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		public ucRegisterDevice_EnterUserDetails()
		{
			InitializeComponent();
			_mouseInBack = false;
		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			// Paired with the removals in Unloaded, so a view that is no longer shown stops
			// reacting to registration results and the singleton drops its reference to this
			// control.
			Rallerix.SupportReg.DDS_Registration.Instance.FinishedRegistrationEvent += FinishedRegisterCustomer;
			Rallerix.SupportReg.DDS_Registration.Instance.FailedRegistrationEvent += FailedRegisterCustomer;

			GrdButtons.BtnLeft.MouseEnter += (enterSender, enterE) => { _mouseInBack = true; };
			GrdButtons.BtnLeft.MouseLeave += (leaveSender, leaveE) => { _mouseInBack = false; };

			// Seeds the flag from the box's current content rather than assuming it is empty.
			ViewModel.PasswordEntered = (PasswordTextControl.SecurePassword.Length != 0);
		}

		private void UserControl_Unloaded(object sender, RoutedEventArgs e)
		{
			Rallerix.SupportReg.DDS_Registration.Instance.FinishedRegistrationEvent -= FinishedRegisterCustomer;
			Rallerix.SupportReg.DDS_Registration.Instance.FailedRegistrationEvent -= FailedRegisterCustomer;
		}

		private void EmailTextBox_LostFocus(object sender, RoutedEventArgs e)
		{
			// An empty or whitespace email is not flagged here; btnNext_Click rejects it.
			if (string.IsNullOrWhiteSpace(ViewModel.Email)) return;

			if (!ViewModel.EmailIsValid(ViewModel.Email))
			{
				if (!_mouseInBack)
				{
					m_uiService.LoadErrorMessageBox(MainResource.EDT_010_01, MainResource.REG_018_01, MainResource.CTA_012, "", "");
				}

				ViewModel.ShowInvalidEmail = true;
			}
		}

		private void PasswordTextControl_LostFocus(object sender, RoutedEventArgs e)
		{
			ViewModel.PasswordEntered = (PasswordTextControl.SecurePassword.Length != 0);

			// Only a non-empty password is validated on focus loss; an empty box falls to the else
			// branch and clears the invalid flag.
			if (PasswordTextControl.SecurePassword.Length > 0 && !ViewModel.PasswordIsValid(PasswordTextControl.Password.ToString()))
			{
				if (!_mouseInBack)
				{
					m_uiService.LoadErrorMessageBox(MainResource.SET_027_01, MainResource.REG_013_01, MainResource.CTA_012, "", "");
				}

				ViewModel.ShowInvalidPassword = true;
			}
			else
			{
				ViewModel.ShowInvalidPassword = false;
			}
		}

		private void PasswordTextControl_PasswordChanged(object sender, RoutedEventArgs e)
		{
			ViewModel.ShowInvalidPassword = false;
			ViewModel.PasswordEntered = (PasswordTextControl.SecurePassword.Length != 0);
		}

		private void btnBack_Click(object sender, RoutedEventArgs e)
		{
			// The whole button grid is disabled so neither button can fire again during
			// navigation.
			GrdButtons.IsHitTestVisible = false;
			m_uiService.LoadRegisterDeviceViewItem(
				Common.Enums.RegisterDeviceViewItem.RegisterDevice_Start, ViewModel);
		}

		private void btnNext_Click(object sender, RoutedEventArgs e)
		{
			// Both checks are repeated because the focus-loss handlers skip empty fields and the
			// user may never have left a field.
			if (!ViewModel.EmailIsValid(ViewModel.Email))
			{
				m_uiService.LoadErrorMessageBox(MainResource.EDT_010_01, MainResource.REG_018_01, MainResource.CTA_012, "", "");
				ViewModel.ShowInvalidEmail = true;
				return;
			}

			if (!ViewModel.PasswordIsValid(PasswordTextControl.Password.ToString()))
			{
				m_uiService.LoadErrorMessageBox(MainResource.SET_027_01, MainResource.REG_013_01, MainResource.CTA_012, "", "");
				return;
			}
			// Stays visible until FinishedRegisterCustomer or FailedRegisterCustomer clears it.
			ViewModel.ShowLoaderIcon = true;
			PrepareEnterUserDetails();
		}

		private void FirstName_OnLostFocus(object sender, RoutedEventArgs e)
		{
			if (!string.IsNullOrEmpty(ViewModel.Name))
				ViewModel.Name = ViewModel.Name.Trim();
		}

		private void LastName_OnLostFocus(object sender, RoutedEventArgs e)
		{
			if (!string.IsNullOrEmpty(ViewModel.Surname))
				ViewModel.Surname = ViewModel.Surname.Trim();
		}

		#region IDeviceConfigViewItem Members

		public void InitializeView(Interfaces.View.ISpeakerDeviceViewItem selectedDevice, Interfaces.IUIService uiService, object stateData)
		{
			m_uiService = uiService;
			m_uiService.CurrentRegistrationState =
				EvviLio.Common.Enums.RegisterDeviceViewItem.RegisterDevice_EnterUserDetails;

			//Check stateData is available and what type it is.
			if (stateData != null)
			{
				// Only an exact vmRegisterDevice_EnterUserDetail is reused; any other object,
				// including a subclass, gets a fresh view model.
				ViewModel = stateData.GetType() == typeof(vmRegisterDevice_EnterUserDetail) ?
					(vmRegisterDevice_EnterUserDetail)stateData : new vmRegisterDevice_EnterUserDetail();
			}
			else
				ViewModel = new vmRegisterDevice_EnterUserDetail();

			DataContext = ViewModel;
			CountryComboBox.SelectedItem = ViewModel.Country;
		}

		#endregion

		private void PrepareEnterUserDetails()
		{
			// Trim is called without null checks, unlike in the name focus handlers, so these
			// fields must already be non-null.
			ViewModel.Email = ViewModel.Email.Trim();
			ViewModel.Name = ViewModel.Name.Trim();
			ViewModel.Surname = ViewModel.Surname.Trim();

			Rallerix.SupportReg.DDS_Registration.Instance.RegisterCustomer(ViewModel.Email, PasswordTextControl.Password, ViewModel.Name, ViewModel.Surname, ViewModel.RegionIso, ViewModel.OptIn);
		}


		void FinishedRegisterCustomer(object sender, Rallerix.SupportReg.DdsRegistrationEventArgs e)
		{
			Rallerix.SupportReg.DDS_Registration.Instance.BeginSynchronizing();

			ViewModel.ShowLoaderIcon = false;
			m_uiService.LoadRegisterDeviceViewItem(RegisterDeviceViewItem.RegisterDevice_Device, null);
		}

		void FailedRegisterCustomer(object sender, Rallerix.SupportReg.DdsRegistrationEventArgs e)
		{
			ViewModel.ShowLoaderIcon = false;
			_log.ErrorFormat("FailedRegisterCustomer:: Response code {0}", e.code);
			switch (e.code)
			{
				case Rallerix.SupportReg.ResponseCode.DDS_AUTH_INVALID_REGISTRATION_EMAIL_NAME_OR_PASSWORD_PROVIDED:
					// The middle button resubmits the current fields with the loader shown again;
					// any other choice leaves the form open for editing.
					if (m_uiService.LoadErrorMessageBox(MainResource.EDT_010_01, MainResource.REG_014_01, MainResource.CTA_004, MainResource.CTA_025, "") ==
						ErrorMessageButtons.MiddleButton)
					{
						ViewModel.ShowLoaderIcon = true;
						PrepareEnterUserDetails();
					}
					break;
				case Rallerix.SupportReg.ResponseCode.DDS_EMAIL_ALREADY_EXISTS:
					// Remembers the duplicate address; the middle button opens login with that
					// email prefilled.
					ViewModel.ExistingEmail = ViewModel.Email;
					if (m_uiService.LoadErrorMessageBox(MainResource.REG_003_01, MainResource.REG_003_02, MainResource.CTA_012, MainResource.CTA_018, "") ==
						ErrorMessageButtons.MiddleButton)
						m_uiService.LoadRegisterDeviceViewItem(RegisterDeviceViewItem.RegisterDevice_Login, new vmRegisterDevice_Login() { EmailAddress = ViewModel.Email });
					break;
				default:
					// Any other code shows the could-not-register view and passes the view model
					// so the entries are kept.
					m_uiService.LoadRegisterDeviceViewItem(EvviLio.Common.Enums.RegisterDeviceViewItem.RegisterDevice_CouldNotRegister, ViewModel);
					break;
			}

		}
	}
}
