using System.Windows.Controls;
using EvviLio.ClassExtentions;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;
using EvviLio.Resources;

namespace EvviLio.Classes.UserControlView.DeviceInfoFlow
{
    /// <summary>
    /// Streaming section of the Info tab: says whether the speaker plays music streamed directly
    /// from the service's app.
    /// </summary>
    public partial class ucDeviceInfoSettings_Spotify : UserControl
    {
        public ucDeviceInfoSettings_Spotify()
        {
            InitializeComponent();
        }

        #region ISubView implementation

        public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService, Interfaces.Controller.IControllerBase controllerStateData)
        {
            txtSupported.Text = string.Format(selectedDevice.SpeakerDevice.SupportsSpotify ? MainResource.EDT_008_01 : MainResource.EDT_009_01, selectedDevice.SpeakerDevice.MarketingName());
        }

        #endregion
    }
}
