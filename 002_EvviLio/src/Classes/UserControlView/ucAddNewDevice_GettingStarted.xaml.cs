/*
 * A step page in the add-device wizard that shows the getting-started screen. It offers a video, a
 * cancel button and a next button. InitializeView must run before the control loads, because
 * UserControl_Loaded uses the UI service stored there. Between Loaded and Unloaded the page
 * listens to the wireless-found event, and it switches to the no-Wi-Fi step if no wireless is
 * reported.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using EvviLio.Interfaces;
using EvviLio.Classes.Model;
using Logger.Core;
using EvviLio.Classes.Controller;
using EvviLio.ClassExtentions;
using EvviLio.Classes.ViewModel;
using DdsBase.Portable;

namespace EvviLio.Classes.UserControlView
{
    /// <summary>
    /// Interaction logic for ucAddNewDevice.xaml
    /// </summary>
    public partial class ucAddNewDevice_GettingStarted : UserControl, Interfaces.View.IDeviceConfigViewItem
    {
        private EvviLio.Interfaces.IUIService m_uiService;
        private vmAddNewDevice_GettingStarted ViewModel;

        public ucAddNewDevice_GettingStarted()
        {
            InitializeComponent();
        }

        #region Event Handler

        /// <summary>
        /// WirelessFoundEvent is reached through the type name, so it is a static event. Each
        /// Loaded adds the handler, and the matching Unloaded removes it.
        /// </summary>
        void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            WirelessStateController.WirelessFoundEvent += WirelessStateController_WirelessFoundEvent;

            // Tells the UI service which step is showing. This throws if InitializeView has not
            // yet supplied m_uiService.
            m_uiService.CurrentUPnPState = Common.Enums.DeviceConfigViewItem.AddNewDevice_GettingStarted;
        }

        void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Without this, the static event would keep the control referenced and could still
            // switch steps after the page has left the screen.
            WirelessStateController.WirelessFoundEvent -= WirelessStateController_WirelessFoundEvent;
        }

        #endregion

        #region UI Event Handler

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            m_uiService.DeviceConfigCloseAction();
        }

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {

            // Moves forward to the speaker-selection step without passing any state data.
            m_uiService.LoadDeviceConfigViewItem(Common.Enums.DeviceConfigViewItem.AddNewDevice_WhichSpeakerAreYouTryingToSetup);
        }

        private void btnWatchVideo_Click(object sender, RoutedEventArgs e)
        {
            // Shown only once the view model has found the video reachable; blocks until the video
            // window closes.
            VideoControl.ShowVideo(Window.GetWindow(this), ViewModel.GettingStartedVideoUrl);
        }

        void WirelessStateController_WirelessFoundEvent(object sender, WirelessStateController.WirelessFoundEventArgs e)
        {
            // Only a report of no wireless causes navigation. A found-wireless report is ignored.
            if (e.FoundWireless == false)
            {
                m_uiService.LoadDeviceConfigViewItem(Common.Enums.DeviceConfigViewItem.AddDeviceSetup_NoWifi);
            }
        }

        #endregion

        #region IDeviceConfigViewItem Members

        public void InitializeView(Interfaces.View.ISpeakerDeviceViewItem selectedDevice, IUIService uiService, object stateData)
        {
            m_uiService = uiService;

            // The view model checks in the background whether the getting-started video can be
            // played; the video button follows its CanView.
            ViewModel = new vmAddNewDevice_GettingStarted(((IDdsProvider)new DdsProvider()).GetDdsBase().GetSupportUrl("video"));
            DataContext = ViewModel;
        }

        #endregion
    }
}
