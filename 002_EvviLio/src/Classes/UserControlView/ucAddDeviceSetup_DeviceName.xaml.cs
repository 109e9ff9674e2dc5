using System;
using System.Windows;
using System.Windows.Controls;

using EvviLio.ClassExtentions;
using EvviLio.CustomUIControls;
using EvviLio.Classes.ViewModel;
using EvviLio.Common.Enums;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;
using EvviLio.Resources;

namespace EvviLio.Classes.UserControlView
{
	public partial class ucAddDeviceSetup_DeviceName : UserControl
	{
		#region Private Class Properties

		private IUIService m_uiService;
		private ISpeakerDeviceViewItem m_pDevice;
		/// <summary>
		/// The speaker's own name rule; set on Loaded, null before.
		/// </summary>
		private IValidator m_nameValidator;

		#endregion


		public ucAddDeviceSetup_DeviceName()
		{
			InitializeComponent();
		}

		#region IDeviceConfigViewItem Members

		/// <summary>
		/// Call before the control loads; otherwise Loaded keeps its defaults, and the help button
		/// reads m_pDevice.
		/// </summary>
		public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService)
		{
			m_pDevice = selectedDevice;
			m_uiService = uiService;
		}

		#endregion

		#region Events

		/// <summary>
		/// When the name of the device is being changed
		/// </summary>
		public event Action<string> OnDeviceNameChanged;

		#endregion        

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			if (m_pDevice != null && m_pDevice.SpeakerDevice != null)
			{
				m_nameValidator = new DeviceNameValidator(m_pDevice.SpeakerDevice, "name");
				// Devices where IsZD2B is true accept any character and up to 63 of them; all
				// others are limited to 30.
				ViewModel.AllowAnyCharacter = m_pDevice.SpeakerDevice.IsZD2B();
				// Default name from the marketing name, replaced by the stored name if the speaker
				// is already set up.
				ViewModel.Name = string.Format(MainResource.CAR_003_02, m_pDevice.SpeakerDevice.MarketingName());

                txtDeviceName.MaxLength = ViewModel.AllowAnyCharacter? 63 : 30;

				if (m_pDevice.SpeakerDevice.IsAlreadySetup)
				{
					ViewModel.Name = m_pDevice.SpeakerDevice.Name;
				}
			}

			// Runs the check once so the starting name is flagged without waiting for a focus
			// loss.
			TxtDeviceName_OnLostFocus(null, null);
		}

		private void btnHelpNameYourDevice_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			m_uiService.LoadHelpCardViewItem(ConfigHelpCardViewItem.AddDeviceSetup_HelpCard, new string[]{
				MainResource.SET_016_01, string.Format(MainResource.SET_016_02, m_pDevice.SpeakerDevice.MarketingName()) });
		}

		private void txtDeviceName_TextChanged(object sender, TextChangedEventArgs e)
		{
			// A character the speaker does not allow is refused (the validator says which) and the
			// box goes back to the last accepted name.
			if (m_nameValidator != null && !m_nameValidator.IsValid(txtDeviceName.Text))
			{
				txtDeviceName.GetBindingExpression(TextBox.TextProperty).UpdateTarget();
				return;
			}

			// The binding is Explicit, so the text is pushed here before the flag and the event
			// read ViewModel.Name. Subscribers get the name trimmed.
			txtDeviceName.GetBindingExpression(TextBox.TextProperty).UpdateSource();
			ViewModel.ShowInvalidDeviceName = true;

			//Fire the OnDeviceNameChanged Event
			if (OnDeviceNameChanged != null)
				OnDeviceNameChanged(ViewModel.Name.Trim());
		}

		private void TxtDeviceName_OnLostFocus(object sender, RoutedEventArgs e)
		{
			ViewModel.ShowInvalidDeviceName = ViewModel.IsValidText(ViewModel.Name);
		}

		#region Public Properties		

		/// <summary>
		/// Hide or show the Help Circle Button
		/// </summary>
		public Visibility HelpButtonVisibility
		{
			get { return btnHelpNameYourDevice.Visibility; }
			set { btnHelpNameYourDevice.Visibility = value; }
		}

		/// <summary>
		/// Change the Text of the Header
		/// </summary>
		public string HeaderText
		{
			get { return lblNameYourDevice.Text; }
			set { lblNameYourDevice.Text = value; }
		}

		/// <summary>
		/// The Text Content of the TextBox.
		/// </summary>
		public string Text
		{
			get { return ViewModel.Name; }
			// Explicit only affects pushing text to the view model, so setting Name still updates
			// the TextBox.
			set { ViewModel.Name = value; }
		}
		#endregion
	}
}
