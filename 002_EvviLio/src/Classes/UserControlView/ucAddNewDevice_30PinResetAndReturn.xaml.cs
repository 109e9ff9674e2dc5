/*
 * Asks whether the user wants to reset the 30-pin speaker and return. Yes goes to the firmware
 * update flow and no goes to the LED colour question. The state object from InitializeView is
 * passed unchanged to whichever view loads next. While loaded, the control listens to the static
 * wireless event so that losing Wi-Fi sends the user to the no-Wi-Fi screen.
 */
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using EvviLio.Classes.Controller;
using EvviLio.Common.Enums;
using EvviLio.CustomUIControls;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;
using System.Windows.Resources;

namespace EvviLio.Classes.UserControlView
{
    public partial class ucAddNewDevice_30PinResetAndReturn : IDeviceConfigViewItem
    {
        private IUIService m_uiService;
        private object _speakerPackage;

        public ucAddNewDevice_30PinResetAndReturn()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The event is static, so this subscription is paired with the removal in
            // UserControl_Unloaded; without that removal the handler would keep this control alive
            // and keep navigating after it left the screen.
            WirelessStateController.WirelessFoundEvent += WirelessStateController_WirelessFoundEvent;
            m_uiService.CurrentUPnPState = DeviceConfigViewItem.AddNewDevice_30PinResetAndReturn;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            WirelessStateController.WirelessFoundEvent -= WirelessStateController_WirelessFoundEvent;
        }

        private void btnYes_OnClick(object sender, RoutedEventArgs e)
        {
            m_uiService.LoadFirmwareUpdateViewItem(FirmwareUpdateViewItem.Firmware_ZeppelinNeedsNewFirmware, _speakerPackage);
        }

        private void btnNo_OnClick(object sender, RoutedEventArgs e)
        {
            m_uiService.LoadDeviceConfigViewItem(DeviceConfigViewItem.AddNewDevice_WhatColourIsTheLED, _speakerPackage);
        }

        #region IDeviceConfigViewItem
        public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService, object stateData)
        {
            m_uiService = uiService;
            _speakerPackage = stateData;
        }
        #endregion

        private void WirelessStateController_WirelessFoundEvent(object sender, WirelessStateController.WirelessFoundEventArgs e)
        {
            // Only a lost connection triggers navigation; a report that wireless was found is
            // ignored.
            if (!e.FoundWireless)
            {
                m_uiService.LoadDeviceConfigViewItem(DeviceConfigViewItem.AddDeviceSetup_NoWifi, _speakerPackage);
            }
        }
    }
}
