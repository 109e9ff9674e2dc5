/*
 * Asks the user to start a firmware update for a speaker and passes the choice on. InitializeView
 * must be called first. It keeps the UI service, the selected device and the SpeakerInfoPackage
 * given as state data, and it puts the package's marketing name into the heading. The start button
 * runs the firmware action built by SpeakerDeviceExtentions, and the close button ends device
 * configuration.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using EvviLio.ClassExtentions;
using EvviLio.CustomUIControls;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;
using EvviLio.Resources;
using SpeakerInformationManager;

namespace EvviLio.Classes.UserControlView
{
    /// <summary>
    /// Interaction logic for ucFirmware_ZeppelinNeedsNewFirmware.xaml
    /// </summary>

    [ExcludeFromCodeCoverage]
    public partial class ucFirmware_ZeppelinNeedsNewFirmware : UserControl, IFirmwareUpdateViewItem
    {
        IUIService m_uiService;
        ISpeakerDeviceViewItem _speakerDevice;
        private SpeakerInfoPackage _package;

        //PreConstruction
        public ucFirmware_ZeppelinNeedsNewFirmware()
        {
            InitializeComponent();
        }
        
        //Button Events
        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            // Disabling the whole button grid blocks further clicks on either button once one has
            // been chosen.
            grdButtons.IsHitTestVisible = false;
            // Without a selected device, the action is built from the package alone with a fixed
            // version string. Otherwise it is built from the device's SpeakerDevice. In both cases
            // the returned delegate is invoked at once.
            if (_speakerDevice == null)
            {
                SpeakerDeviceExtentions.ChooseActionFirmwareClicked(_package, "1.0.0", _package)();
            }
            else
            {
                SpeakerDeviceExtentions.ChooseActionFirmwareClicked(_speakerDevice.SpeakerDevice, _package)();    
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            grdButtons.IsHitTestVisible = false;
            m_uiService.DeviceConfigCloseAction();
        }
        
        //Initializers
        public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService, object stateData)
        {
            m_uiService = uiService;
            _speakerDevice = selectedDevice;
            // stateData must be a SpeakerInfoPackage; any other type makes this cast throw.
            _package = (SpeakerInfoPackage) stateData;
            txtHeading.Text = string.Format(MainResource.SET_041_01, _package.MetadataForKey("marketing_name"));
        }
    }
}
