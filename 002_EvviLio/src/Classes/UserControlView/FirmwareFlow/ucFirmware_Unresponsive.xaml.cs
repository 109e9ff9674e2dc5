/*
 * Handles an unresponsive speaker. The three text blocks get the model name, and while the control
 * is loaded it listens to speaker discovery. When a found device has the same MAC as the selected
 * speaker, it moves to the update-complete view. Next moves to the reset view and Cancel closes
 * device configuration. InitializeView must run before Loaded, because the discovery handler
 * compares against the stored device.
 */
using RenviNix.Interfaces;
using EvviLio.ClassExtentions;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;
using EvviLio.Resources;
using System;
using System.Windows;
using System.Windows.Controls;

namespace EvviLio.Classes.UserControlView.FirmwareFlow
{
	public partial class ucFirmware_Unresponsive : UserControl, IFirmwareUpdateViewItem
	{
        private ISpeakerDevice _speakerDevice;
        private IUIService m_uiService;

        public ucFirmware_Unresponsive()
        {
            InitializeComponent();
        }

        private void UcFirmware_Unresponsive_OnLoaded(object sender, RoutedEventArgs e)
        {
            // The discovery subscription lasts only while the control is loaded, and the Unloaded
            // handler removes it. The known-device list is cleared after subscribing.
            App.Instance.Model.SpeakerDiscoveryFactory.OnDeviceFound+=SpeakerDiscoveryFactoryOnOnDeviceFound;
            m_uiService.ClearKnownDevices();
        }

        private void UcFirmware_Unresponsive_OnUnloaded(object sender, RoutedEventArgs e)
        {
            App.Instance.Model.SpeakerDiscoveryFactory.OnDeviceFound -= SpeakerDiscoveryFactoryOnOnDeviceFound;
        }

        private void SpeakerDiscoveryFactoryOnOnDeviceFound(ISpeakerDevice pDevice)
        {
            // The MAC comparison ignores case, so "AA:BB" matches "aa:bb".
            if (pDevice.MacAddress.Equals(_speakerDevice.MacAddress, StringComparison.OrdinalIgnoreCase))
            {
                m_uiService.LoadFirmwareUpdateViewItem(Common.Enums.FirmwareUpdateViewItem.Firmware_UpdateComplete, null);      
            }
        }


        private void btnNext_OnClick(object sender, RoutedEventArgs e)
        {
            // Moves on to the reset view first and then blocks the buttons against further clicks.
            m_uiService.LoadFirmwareUpdateViewItem( Common.Enums.FirmwareUpdateViewItem.Firmware_UnresponsiveReset, null);  
            grdButtons.IsHitTestVisible = false;
        }


        private void btnCancel_OnClick(object sender, RoutedEventArgs e)
        {
            m_uiService.DeviceConfigCloseAction();
            grdButtons.IsHitTestVisible = false;
        }

        public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService, object stateData)
        {
            // selectedDevice must not be null here, because its SpeakerDevice is kept for the MAC
            // match and the model texts.
            _speakerDevice = selectedDevice.SpeakerDevice;
            m_uiService = uiService;

            Content1.Text = string.Format(MainResource.FMW_022_01, _speakerDevice.Model());
            Content2.Text = string.Format(MainResource.FMW_022_02, _speakerDevice.Model());
            Content3.Text = string.Format(MainResource.FMW_022_03, _speakerDevice.Model());

        }
    }
}
