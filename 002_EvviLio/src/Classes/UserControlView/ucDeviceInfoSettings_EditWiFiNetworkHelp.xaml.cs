/*
 * Shows a help card about editing the Wi-Fi network, built from a SpeakerInfoPackage passed as
 * state to InitializeView. The body text depends on speaker type and includes the marketing name.
 * One button closes the help and the other starts adding a new device with that package.
 */
using System.Windows;
using System.Windows.Controls;
using EvviLio.ClassExtentions;
using EvviLio.Common.Enums;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;
using EvviLio.Resources;
using SpeakerInformationManager;

namespace EvviLio.Classes.UserControlView
{
    /// <summary>
    /// Interaction logic for ucDeviceInfoSettings_EditWiFiNetworkHelp.xaml
    /// </summary>
    public partial class ucDeviceInfoSettings_EditWiFiNetworkHelp : UserControl, IHelpCardViewItem
    {
        IUIService m_uiService;
        SpeakerInfoPackage speakerType;

        public ucDeviceInfoSettings_EditWiFiNetworkHelp()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void btnYes_Click(object sender, RoutedEventArgs e)
        {
            // Disabling the button grid means only the first press on either button takes effect.
            grdButtons.IsHitTestVisible = false;
            m_uiService.DeviceConfigHelpCloseAction();
        }

        private void btnNo_Click(object sender, RoutedEventArgs e)
        {
            grdButtons.IsHitTestVisible = false;
            m_uiService.AddNewDeviceClickedFromHelp(this.speakerType);
        } 

        #region ISubView implementation

        public void InitializeView(IUIService uiService, object state)
        {
            m_uiService = uiService;
            // This cast throws if the state is not a SpeakerInfoPackage.
            speakerType = (SpeakerInfoPackage)state;
            // A true IsZD2B selects EDT_002_03 and anything else selects EDT_002_02. In both cases
            // marketing_name fills the format's placeholder.
            if (speakerType.IsZD2B())
            {
                this.txtContent.Text = string.Format(MainResource.EDT_002_03, speakerType.MetadataForKey("marketing_name"));
            }
            else
            {
                this.txtContent.Text = string.Format(MainResource.EDT_002_02, speakerType.MetadataForKey("marketing_name"));
            }
        }
        #endregion

    }
}
