/*
 * Asks whether the 30-pin speaker's LED is solid red. Yes moves on to the reset-and-return step
 * and no goes to the LED colour question. The package passed as state data travels with each
 * navigation. While the control is loaded it listens to the static wireless event and jumps to the
 * no-Wi-Fi screen if wireless is reported missing.
 */
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using EvviLio.Classes.Controller;
using EvviLio.ClassExtentions;
using EvviLio.Common.Enums;
using EvviLio.CustomUIControls;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;
using DdsBase.Portable;
using System.Windows.Resources;

namespace EvviLio.Classes.UserControlView
{
    public partial class ucAddNewDevice_30PinSolidRed : IDeviceConfigViewItem
    {
        private IUIService m_uiService;
        private object _speakerPackage;

        public ucAddNewDevice_30PinSolidRed()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            WirelessStateController.WirelessFoundEvent += WirelessStateController_WirelessFoundEvent;
            // Marks this step as the current UPnP state on the shared UI service.
            m_uiService.CurrentUPnPState = DeviceConfigViewItem.AddNewDevice_30PinSolidRed;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Must mirror the subscription in UserControl_Loaded, since the static event would
            // otherwise hold this control and fire its handler after it is gone.
            WirelessStateController.WirelessFoundEvent -= WirelessStateController_WirelessFoundEvent;
        }

        private void btnYes_OnClick(object sender, RoutedEventArgs e)
        {
            m_uiService.LoadDeviceConfigViewItem(DeviceConfigViewItem.AddNewDevice_30PinResetAndReturn, _speakerPackage);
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
            if (!e.FoundWireless)
            {
                m_uiService.LoadDeviceConfigViewItem(DeviceConfigViewItem.AddDeviceSetup_NoWifi, _speakerPackage);
            }
        }
    }
}
