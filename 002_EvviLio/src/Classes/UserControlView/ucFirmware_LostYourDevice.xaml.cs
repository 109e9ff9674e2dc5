/*
 * Recovery screen for a lost device: Retry sends the user back to a reconnection step chosen by
 * the firmware interface's transport type and passes the same state object along, while Cancel
 * closes the configuration.
 */
using System.Windows;
using System.Windows.Controls;
using RenviNix.Interfaces;
using EvviLio.Classes;
using EvviLio.Common.Enums;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;

namespace EvviLio.Classes.UserControlView
{
	/// <summary>
	/// Interaction logic for ucFirmware_LostYourDevice.xaml
	/// </summary>
	public partial class ucFirmware_LostYourDevice : UserControl, IFirmwareUpdateViewItem
	{
		private IUIService m_uiService = null;
		private object FirmwareUpdateInterface;		
		
		public ucFirmware_LostYourDevice()
		{
			InitializeComponent();
		}

		private void btnRetry_Click(object sender, RoutedEventArgs e)
		{
			// The state must be an IFirmwareInitiate or the cast throws; a USB interface type
			// leads to the replug-cable view, and any other type leads to the check-connection
			// view.
			m_uiService.LoadFirmwareUpdateViewItem((((IFirmwareInitiate)FirmwareUpdateInterface).FIRMWARE_TYPE == (int)FIRMWARE_TYPE.INTERFACE_USB ? FirmwareUpdateViewItem.Firmware_ReplugSpeakerCable : FirmwareUpdateViewItem.Firmware_CheckConnectionWhileUpdating), FirmwareUpdateInterface);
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
			FirmwareUpdateInterface = stateData;
		}
	}
}
