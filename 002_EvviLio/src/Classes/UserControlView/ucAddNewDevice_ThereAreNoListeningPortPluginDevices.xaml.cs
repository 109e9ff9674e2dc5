/*
 * Runs one add-new-speaker screen for ZeppelinAir. InitializeView must run first: it stores the UI
 * service and the SpeakerInfoPackage, and fills the header and body with the package's marketing
 * name. While the control is loaded, it listens to the static wireless-found event and records
 * itself as the current UPnP state. A report that no wireless was found sends the flow to the
 * no-Wi-Fi screen. Next moves to the solid-red light question and Cancel closes the flow; each
 * button first turns off hit-testing on the button grid, so later clicks cannot reach it.
 */
using System.Windows;
using System.Windows.Controls;
using EvviLio.Classes.Controller;
using EvviLio.Common.Enums;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;
using EvviLio.Resources;
using SpeakerInformationManager;

namespace EvviLio.Classes.UserControlView
{
    /// <summary>
    /// Add-new-speaker step after the LED pulse for ZeppelinAir: nothing may be plugged into its
    /// dock or audio input; Next asks whether its light is solid red.
    /// </summary>
    public partial class ucAddNewDevice_ThereAreNoListeningPortPluginDevices : UserControl, IDeviceConfigViewItem
    {
        private IUIService m_uiService;
        private SpeakerInfoPackage _speakerPackage;

        public ucAddNewDevice_ThereAreNoListeningPortPluginDevices()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Static event: removed again in Unloaded.
            WirelessStateController.WirelessFoundEvent += WirelessStateController_WirelessFoundEvent;
            // Loaded reads m_uiService, so InitializeView has to run before the control loads;
            // otherwise this line throws a NullReferenceException.
            m_uiService.CurrentUPnPState = DeviceConfigViewItem.AddNewDevice_ThereAreNoListeningPortPluginDevices;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            WirelessStateController.WirelessFoundEvent -= WirelessStateController_WirelessFoundEvent;
        }

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            grdButtons.IsHitTestVisible = false;
            m_uiService.LoadDeviceConfigViewItem(DeviceConfigViewItem.AddNewDevice_30PinSolidRed, _speakerPackage);
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            grdButtons.IsHitTestVisible = false;
            m_uiService.DeviceConfigCloseAction();
        }

        private void WirelessStateController_WirelessFoundEvent(object sender, WirelessStateController.WirelessFoundEventArgs e)
        {
            // When a network is found, the screen stays as it is. Only a failed search moves the
            // flow on, and it passes the same package along.
            if (!e.FoundWireless)
            {
                m_uiService.LoadDeviceConfigViewItem(DeviceConfigViewItem.AddDeviceSetup_NoWifi, _speakerPackage);
            }
        }

        #region IDeviceConfigViewItem
        /// <summary>
        /// stateData is the SpeakerInfoPackage chosen earlier in the flow.
        /// </summary>
        public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService, object stateData)
        {
            m_uiService = uiService;
            // If stateData is not a SpeakerInfoPackage, this cast throws.
            _speakerPackage = (SpeakerInfoPackage)stateData;

            headerText.Text = string.Format(MainResource.SET_007_01, _speakerPackage.MetadataForKey("marketing_name"));
            bodyText.Text = string.Format(MainResource.SET_007_02, _speakerPackage.MetadataForKey("marketing_name"));
        }
        #endregion
    }
}
