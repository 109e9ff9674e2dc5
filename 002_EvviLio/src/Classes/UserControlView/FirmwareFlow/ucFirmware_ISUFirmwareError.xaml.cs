/*
 * Shows an error message inside the firmware flow. The constructor gets an IDdsBase from a new
 * DdsProvider. InitializeView must run before the close button is clicked, because it stores the
 * UI service that the click handler uses.
 */
using System.Windows;
using System.Windows.Controls;
using EvviLio.ClassExtentions;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;
using EvviLio.Resources;
using DdsBase.Portable;

namespace EvviLio.Classes.UserControlView.FirmwareFlow
{
    public partial class ucFirmware_IsuFirmwareError : UserControl, IFirmwareUpdateViewItem
    {
        private IUIService _uiService;
        private readonly IDdsBase _ddsBase;

        public ucFirmware_IsuFirmwareError()
        {
            InitializeComponent();

            IDdsProvider ddsProvider = new DdsProvider();

            _ddsBase = ddsProvider.GetDdsBase();
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            _uiService.DeviceConfigCloseAction();
            // Hit testing on the button grid is turned off once the close action has been
            // requested, so later clicks on those buttons have no effect.
            grdButtons.IsHitTestVisible = false;
        }

        public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService, object stateData = null)
        {
            _uiService = uiService;

            SpeakerInformationManager.SpeakerInfoPackage SIP = null;

            // A package carried by an IFirmwareInitiate in stateData takes precedence over the
            // selected device's own package; if neither exists, the message text is left
            // unchanged.
            var firmwareInitiate = stateData as RenviNix.Interfaces.IFirmwareInitiate;
            if (firmwareInitiate != null && firmwareInitiate.SpeakerPackage != null)
            {
                SIP = (SpeakerInformationManager.SpeakerInfoPackage) firmwareInitiate.SpeakerPackage;
            }            
            else if (selectedDevice?.SpeakerDevice != null)
            {
                 SIP = selectedDevice.SpeakerDevice.InfoPackage();
            }

            if (SIP != null)
            {
                // The format receives the "marketing_name" metadata and a support URL that
                // GetSupportUrl builds from the "ProductCode" metadata, passed under the key
                // "model".
                BlockContentControl.Text = string.Format(MainResource.FMW_024_02, SIP.MetadataForKey("marketing_name"), _ddsBase.GetSupportUrl("support", new System.Collections.Generic.Dictionary<string, string> {{"model", SIP.MetadataForKey("ProductCode")}} ));
            }
        }
    }
}
