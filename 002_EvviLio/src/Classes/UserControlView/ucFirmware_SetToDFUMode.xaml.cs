/*
 * Waits until the speaker shows up in DFU mode over USB before the user can start the firmware
 * update. On load it checks once for a DFU device; if none is found, Next is disabled and the view
 * subscribes to USB detection events until it is unloaded. InitializeView wraps the incoming state
 * in a new USB firmware-update object, and Next passes that object to the update view.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using RenviNix.Classes;
using RenviNix.Interfaces;
using EvviLio.Classes;
using EvviLio.Common.Enums;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;


namespace EvviLio.Classes.UserControlView
{
	/// <summary>
	/// Interaction logic for ucFirmware_SetToDFUMode.xaml
	/// </summary>
	public partial class ucFirmware_SetToDFUMode : UserControl, IFirmwareUpdateViewItem
	{
		private IUIService m_uiService;
		private IFirmwareInitiate _firmwareUpdateInterface;		

		public ucFirmware_SetToDFUMode()
		{
			InitializeComponent();
		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			object p = null;			
			if (SpeakerInterface_USBFirmwareUpdate.CheckForDfuZeppelin(out p))
			{
				FoundUsbDevice();
			}
			else
			{
				btnNext.IsEnabled = false;
				// The handler stays attached until Unloaded removes it, and the first arrival
				// enables Next.
				SpeakerUsbDiscovery.UsbDetectionEvent += UsbDetectionEvent;
			}			
		}

		private void UserControl_Unloaded(object sender, RoutedEventArgs e)
		{
			SpeakerUsbDiscovery.UsbDetectionEvent -= UsbDetectionEvent;				
		}

		private void UsbDetectionEvent(object sender, EventArgs e)
		{
			// Only arrivals matter and removals are ignored; the cast assumes the event always
			// carries UsbDetectedEventArgs.
			if (((UsbDetectedEventArgs)e).Arrival)
			{				
				// FoundUsbDevice touches controls, so it runs through the view's dispatcher rather
				// than on the thread that raised the event.
				Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
					(Action)(FoundUsbDevice));
			}
		}

		private void btnNext_Click(object sender, RoutedEventArgs e)
		{
			m_uiService.LoadFirmwareUpdateViewItem(FirmwareUpdateViewItem.Firmware_FirmwareUpdate, _firmwareUpdateInterface);
			grdButtons.IsHitTestVisible = false;
		}

		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			m_uiService.DeviceConfigCloseAction();
			grdButtons.IsHitTestVisible = false;
		}

		private void FoundUsbDevice()
		{			
			btnNext.IsEnabled = true;
			if (m_uiService.GetSelectedDevice() == null) m_uiService.GetUsbDeviceIntoSelectorView();
		}


		public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService, object stateData)
		{
			m_uiService = uiService;

			// Create the firmware update object			
			SpeakerInterface_USBFirmwareUpdate tmp = new SpeakerInterface_USBFirmwareUpdate();
			tmp.SpeakerPackage = stateData;
			_firmwareUpdateInterface = tmp;
		}
	}
}
