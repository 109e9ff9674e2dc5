/*
 * First step of the driver-installation wizard: the hosting UI service and an opaque state object
 * arrive through InitializeView, Next forwards that same object unchanged to the second driver
 * step, and Cancel closes the device configuration.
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
	/// Interaction logic for ucFirmware_InstallNewDrivers_1.xaml
	/// </summary>
	public partial class ucFirmware_InstallNewDrivers_1 : UserControl, IFirmwareUpdateViewItem
	{
		private IUIService m_uiService = null;
		/// <summary>
		/// Wizard state that this view never reads, only passes on.
		/// </summary>
		private object passedStateData;		
				
		public ucFirmware_InstallNewDrivers_1()
		{			
			InitializeComponent();
		}


		private void btnNext_Click(object sender, RoutedEventArgs e)
		{
			m_uiService.LoadFirmwareUpdateViewItem(FirmwareUpdateViewItem.Firmware_InstallNewDrivers_2, passedStateData);
			// Turning off hit testing on the button grid after either click stops a second click
			// from sending another navigation or close request.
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
