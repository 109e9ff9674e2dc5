/*
 * The last registration step: it records the successful state on the UI service, and Done closes
 * device configuration.
 */
using System.Windows;
using System.Windows.Controls;

using EvviLio.Interfaces.View;

namespace EvviLio.Classes.UserControlView
{
	public partial class ucRegisterDevice_Successful : UserControl, IRegisterDeviceViewItem
	{
		private Interfaces.IUIService m_uiService;

		public ucRegisterDevice_Successful()
		{
			InitializeComponent();
		}
		
		private void btnDone_Click(object sender, RoutedEventArgs e)
		{
			// Turning off hit testing blocks a repeated close request from further clicks.
			btnDone.IsHitTestVisible = false;
			m_uiService.DeviceConfigCloseAction();
		}

		#region IDeviceConfigViewItem Members

		public void InitializeView(Interfaces.View.ISpeakerDeviceViewItem selectedDevice, Interfaces.IUIService uiService, object stateData)
		{
			m_uiService = uiService;
			m_uiService.CurrentRegistrationState =
				EvviLio.Common.Enums.RegisterDeviceViewItem.RegisterDevice_Successful;
		}

		#endregion
	}
}
