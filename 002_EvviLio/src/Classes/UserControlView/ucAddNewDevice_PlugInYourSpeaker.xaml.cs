/*
 * A step page in the add-device wizard that asks the user to plug in the speaker. It shows one of
 * two plug illustrations, chosen from the speaker's metadata. The speaker package comes in through
 * InitializeView as state data. That method must run before Loaded, which uses the UI service it
 * stores. Next passes the package on to the LED-pulse step, and a no-wireless report passes it to
 * the no-Wi-Fi step. Back returns to speaker selection without it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

using EvviLio.Interfaces;
using EvviLio.Classes.Model;
using Logger.Core;
using EvviLio.Classes.Controller;
using EvviLio.ClassExtentions;

namespace EvviLio.Classes.UserControlView
{
    /// <summary>
    /// Interaction logic for ucAddNewDevice.xaml
    /// </summary>
    public partial class ucAddNewDevice_PlugInYourSpeaker : UserControl, Interfaces.View.IDeviceConfigViewItem
    {
        private EvviLio.Interfaces.IUIService m_uiService;

        private readonly ILog _log = LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Set from the state data in InitializeView and handed to the next steps. It can be null
        /// if no package was supplied.
        /// </summary>
        SpeakerInformationManager.SpeakerInfoPackage speakerPackage;

        public ucAddNewDevice_PlugInYourSpeaker()
        {
            InitializeComponent();
        }

        #region Event Handler

        void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            WirelessStateController.WirelessFoundEvent += WirelessStateController_WirelessFoundEvent;

            m_uiService.CurrentUPnPState = Common.Enums.DeviceConfigViewItem.AddNewDevice_PlugInYourSpeaker;
        }

        void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            WirelessStateController.WirelessFoundEvent -= WirelessStateController_WirelessFoundEvent;
        }

        #endregion

        #region UI Event Handler

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            m_uiService.LoadDeviceConfigViewItem(Common.Enums.DeviceConfigViewItem.AddNewDevice_TheDeviceLEDShouldBrieflyPulse, speakerPackage);
        }

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            // Unlike Next and the no-Wi-Fi path, Back carries no package, so the selection step
            // starts without one.
            m_uiService.LoadDeviceConfigViewItem(Common.Enums.DeviceConfigViewItem.AddNewDevice_WhichSpeakerAreYouTryingToSetup);
        }

        void WirelessStateController_WirelessFoundEvent(object sender, WirelessStateController.WirelessFoundEventArgs e)
        {
            if (e.FoundWireless == false)
            {
                m_uiService.LoadDeviceConfigViewItem(Common.Enums.DeviceConfigViewItem.AddDeviceSetup_NoWifi, speakerPackage);
            }
        }

        #endregion

        #region IDeviceConfigViewItem Members

        public void InitializeView(Interfaces.View.ISpeakerDeviceViewItem selectedDevice, IUIService uiService, object stateData)
        {
            m_uiService = uiService;

            // A direct cast, so state data of any other type throws InvalidCastException here.
            speakerPackage = (SpeakerInformationManager.SpeakerInfoPackage)stateData;

            if (speakerPackage == null)
            {
                // When no package is supplied, neither plug image is made visible by this method.
                _log.Info("InitializeView:: SpeakerPackage is NULL");
                return;
            }

            string pluginType = speakerPackage.MetadataForKey("plug_type");
            // Only the exact string "0" chooses the figure-8 image. Any other value, including a
            // missing one, shows the dot image.
            if (pluginType == "0")
            {
                imgFigure8.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                // DOT
                imgDot.Visibility = System.Windows.Visibility.Visible;
            }
        }

        #endregion
    }
}
