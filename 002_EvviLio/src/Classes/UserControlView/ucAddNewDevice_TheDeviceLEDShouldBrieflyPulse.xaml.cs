/*
 * A step page in the add-device wizard that animates the speaker image's LED while the user checks
 * that the real LED pulses. On Loaded it clones three storyboards and chains them through a shared
 * Completed handler. That handler starts the next animation each time one ends, so the animation
 * loops until Unloaded detaches the handlers and disposes the view model. InitializeView must run
 * first, because Loaded and the handlers use the UI service and view model it sets. Next picks the
 * following step from the speaker's product code.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

using EvviLio.Interfaces;
using EvviLio.Common;
using EvviLio.Classes.Controller;
using EvviLio.Classes.ViewModel;
using Logger.Core;
using EvviLio.ClassExtentions;

namespace EvviLio.Classes.UserControlView
{
    /// <summary>
    /// Interaction logic for ucAddNewDevice.xaml
    /// </summary>
    public partial class ucAddNewDevice_TheDeviceLEDShouldBrieflyPulse : UserControl, Interfaces.View.IDeviceConfigViewItem, IDisposable
    {
        private IUIService m_uiService;
        Storyboard pulse;
        Storyboard flash;
        Storyboard pulseRepeat;

        private vmAddNewDevice_TheDeviceShouldBrieflyPulse ViewModel;
        /// <summary>
        /// Keeps the raw state data so the no-Wi-Fi step receives exactly what this step was given.
        /// </summary>
        object _stateData;

        public ucAddNewDevice_TheDeviceLEDShouldBrieflyPulse()
        {
            InitializeComponent();
        }

        #region Event Handler

        void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            WirelessStateController.WirelessFoundEvent += WirelessStateController_WirelessFoundEvent;
            m_uiService.CurrentUPnPState = Common.Enums.DeviceConfigViewItem.AddNewDevice_TheDeviceLEDShouldBrieflyPulse;

            // Cloning keeps the repeat counts and Completed handlers on private copies rather than
            // on the shared resource. PulseStoryboard is cloned twice, so pulse and pulseRepeat
            // are separate timelines.
            pulse = ((Storyboard)this.FindResource("PulseStoryboard")).Clone();
            pulse.RepeatBehavior = new RepeatBehavior(4);

            flash = ((Storyboard)this.FindResource("FlashStoryboard")).Clone();
            flash.RepeatBehavior = new RepeatBehavior(1);

            pulseRepeat = ((Storyboard)this.FindResource("PulseStoryboard")).Clone();
            pulseRepeat.RepeatBehavior = new RepeatBehavior(4);

            pulse.Completed += Storyboard_Completed;
            flash.Completed += Storyboard_Completed;
            pulseRepeat.Completed += Storyboard_Completed;

            // Starts the chain. After four pulses, Completed fires once and Storyboard_Completed
            // picks the next storyboard.
            pulse.Begin(SpeakerImageLED);
        }

        void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            WirelessStateController.WirelessFoundEvent -= WirelessStateController_WirelessFoundEvent;

            pulse.Completed -= Storyboard_Completed;
            flash.Completed -= Storyboard_Completed;
            pulseRepeat.Completed -= Storyboard_Completed;

            // Disposes the view model whenever the control unloads.
            Dispose();
        }

        #endregion

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            // Only the exact product code "ZeppelinAir" goes to the no-listening-port step. Every
            // other code goes to the join-network step.
            if (this.ViewModel.SpeakerPackage.MetadataForKey("ProductCode") == "ZeppelinAir")
            {
                m_uiService.LoadDeviceConfigViewItem(Common.Enums.DeviceConfigViewItem.AddNewDevice_ThereAreNoListeningPortPluginDevices, this.ViewModel.SpeakerPackage);
            }                       
            else
            {
                m_uiService.LoadDeviceConfigViewItem(Common.Enums.DeviceConfigViewItem.AddNewDevice_JoiningTheSpeakerToYourHomeNetwork, this.ViewModel.SpeakerPackage);
            }

            // Blocks both buttons after navigating, so a second click cannot start another step.
            grdButtons.IsHitTestVisible = false;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            m_uiService.DeviceConfigCloseAction();
            grdButtons.IsHitTestVisible = false;
        }

        /// <summary>
        /// Shared by all three storyboards. Every completion starts another one, which keeps the
        /// loop running. A ZD2B speaker repeats four pulses, and any other speaker flashes once.
        /// </summary>
        void Storyboard_Completed(object sender, EventArgs e)
        {
            if (this.ViewModel.Pulse)
            {
                // Changes the LED colour only while the view model's Pulse flag is set. It passes
                // whether the speaker is a ZD2B.
                this.ViewModel.ChangeLedColour(EvviLio.ClassExtentions.SpeakerDeviceExtentions.IsZD2B(this.ViewModel.SpeakerPackage));
            }
            if (EvviLio.ClassExtentions.SpeakerDeviceExtentions.IsZD2B(this.ViewModel.SpeakerPackage))
            {
                pulseRepeat.Begin(SpeakerImageLED);
            }
            else
            {
                flash.Begin(SpeakerImageLED);
            }
        }

        void WirelessStateController_WirelessFoundEvent(object sender, WirelessStateController.WirelessFoundEventArgs e)
        {
            if (e.FoundWireless == false)
            {
                m_uiService.LoadDeviceConfigViewItem(Common.Enums.DeviceConfigViewItem.AddDeviceSetup_NoWifi, _stateData);
            }
        }

        #region IDeviceConfigViewItem Members

        public void InitializeView(Interfaces.View.ISpeakerDeviceViewItem selectedDevice, IUIService uiService, object stateData)
        {
            _stateData = stateData;
            m_uiService = uiService;

            this.ViewModel = new vmAddNewDevice_TheDeviceShouldBrieflyPulse(stateData);
            this.DataContext = ViewModel;
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// The disposing argument is always true from the public Dispose.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.ViewModel.Dispose();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
