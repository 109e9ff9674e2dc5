/*
 * Third and last driver-installation step: Next hands the carried state object to the DFU-mode
 * view and Cancel closes the device configuration, so InitializeView must have stored the UI
 * service before either button is clicked.
 */
using System.Windows;
using System.Windows.Controls;
using EvviLio.Classes;
using EvviLio.Common.Enums;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;

namespace EvviLio.Classes.UserControlView
{
	/// <summary>
	/// Interaction logic for ucFirmware_InstallNewDrivers_3.xaml
	/// </summary>
	public partial class ucFirmware_InstallNewDrivers_3 : UserControl, IFirmwareUpdateViewItem
	{
		private IUIService m_uiService = null;
		private object passedStateData;
		
		public ucFirmware_InstallNewDrivers_3()
		{
			InitializeComponent();
		}

		private void btnNext_Click(object sender, RoutedEventArgs e)
		{
			m_uiService.LoadFirmwareUpdateViewItem(FirmwareUpdateViewItem.Firmware_SetToDFUMode, passedStateData);
			// Blocking further input on the button grid keeps a repeated click from starting the
			// transition twice.
			grdButtons.IsHitTestVisible = false;
		}

		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			m_uiService.DeviceConfigCloseAction();
			grdButtons.IsHitTestVisible = false;
		}


		public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService, object stateData)
		{
			m_uiService = uiService;
			passedStateData = stateData;
		}
	}
}
