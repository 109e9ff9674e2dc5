/*
 * Final screen of the firmware update: InitializeView picks the body text from the update type
 * carried in the state, and Done closes the device configuration and then starts a network rescan.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using EvviLio.Classes;
using EvviLio.Classes.ViewModel;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;
using EvviLio.Resources;

namespace EvviLio.Classes.UserControlView
{
	/// <summary>
	/// Interaction logic for ucFirmware_UpdateComplete.xaml
	/// </summary>
	public partial class ucFirmware_UpdateComplete : UserControl, IFirmwareUpdateViewItem
	{
		private IUIService m_uiService = null;		

		public ucFirmware_UpdateComplete()
		{
			InitializeComponent();			
		}

		private void btnDone_Click(object sender, RoutedEventArgs e)
		{
			m_uiService.DeviceConfigCloseAction();
			m_uiService.RescanNetworkClicked();
			btnDone.IsHitTestVisible = false;
		}


		public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService, object stateData)
		{
			m_uiService = uiService;

			vmFirmware_FirmwareUpdate.UpdateTypeEnum type;
            try
            {
				// Unboxing throws if the state is null or is not this enum, and the catch then
				// falls back to the Ota message.
				type = (vmFirmware_FirmwareUpdate.UpdateTypeEnum)stateData;
            } catch (Exception)
            {
				type = vmFirmware_FirmwareUpdate.UpdateTypeEnum.Ota;
            }			

            // A value other than the three handled members leaves the body text unchanged.
            switch (type)
            {
                case vmFirmware_FirmwareUpdate.UpdateTypeEnum.Ota:                    
					BodyText.Text = MainResource.FMW_009_03;					
                    break;
                case vmFirmware_FirmwareUpdate.UpdateTypeEnum.Isu:
					BodyText.Text = MainResource.FMW_009_04;
					break;
                case vmFirmware_FirmwareUpdate.UpdateTypeEnum.Usb:
					BodyText.Text = MainResource.FMW_009_02;
					break;
            }
		}
	}
}
