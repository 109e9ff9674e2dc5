/*
 * A firmware-details step of device setup: InitializeView stores the device and UI service, and
 * Cancel asks that UI service to close device configuration.
 */
using System.Windows;
using System.Windows.Controls;

using EvviLio.Common.Enums;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;

namespace EvviLio.Classes.UserControlView
{
	public partial class ucAddDeviceSetup_OutdatedFirmwareDetails : UserControl, IDeviceConfigViewItem
	{
		#region Private Class Properties

		private IUIService m_uiService;
		private ISpeakerDeviceViewItem m_pDevice;

		#endregion

		public ucAddDeviceSetup_OutdatedFirmwareDetails()
		{
			InitializeComponent();
		}

		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			// Turning off hit testing stops a second click from requesting the close again.
			btnCancel.IsHitTestVisible = false;
			m_uiService.DeviceConfigCloseAction();
		}

		#region IDeviceConfigViewItem Members

		public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService, object stateData)
		{
			m_pDevice = selectedDevice;
			m_uiService = uiService;
		}

		#endregion
	}
}
