using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using RenviNix.Interfaces;
using EvviLio.ClassExtentions;
using EvviLio.Classes.Controller;
using EvviLio.Classes.ViewModel;
using EvviLio.Common.Enums;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;
using EvviLio.Resources;
using Logger.Core;
using System.Timers;
using System.Threading;
using System.Collections.Generic;
using DdsBase.Portable;
using Timer = System.Timers.Timer;

namespace EvviLio.Classes.UserControlView
{
    /// <summary>
    /// Interaction logic for ucFirmware_WhatsNew.xaml
    /// </summary>
    public partial class ucFirmware_WhatsNew : IFirmwareUpdateViewItem, IDisposable
    {
        private IUIService m_uiService;
        private ISpeakerDeviceViewItem m_pDevice;
        private SpeakerInformationManager.SpeakerInfoPackage _package;
        private vmFirmware_WhatsNew ViewModel;
        private string _loadText = "";
        private string _firmwareVersion = "";
        private string _releaseNotesUrl = "";
        /// <summary>
        /// Fires every 500 ms until the release notes text has arrived. Elapsed runs on a pool
        /// thread, so anything touching the browser goes through the Dispatcher.
        /// </summary>
        private readonly Timer _loadedTimer = new Timer(500);

        private readonly ILog _log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        private readonly IDdsBase _ddsBase;

        public ucFirmware_WhatsNew()
        {
            InitializeComponent();
            IDdsProvider ddsProvider = new DdsProvider();
            _ddsBase = ddsProvider.GetDdsBase();
        }

        #region "Control events"

        /// <summary>
        /// InitializeView has to run before Loaded, because ViewModel, _package, _releaseNotesUrl
        /// and m_uiService are all set there.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // This is a cheeky little way to stop the webBrowser from crashing. There seems to have been some issues with this control
            // when it has had to fight with other UI. This is evidence when resizing a window with a webBrowser control
            // Hence now load a blank text page in this browser to ensure that we're on firmer ground. ... to continue...
            this.webBrowser.NavigateToString("about:blank");

            // Start the Toggling of the 'Loading' message
            ViewModel.LoadingScreen = true;

            // Register the callback
            ViewModel.GotReleaseNotes += AcquiredReleaseNotes;
            
            // Now start the release note collection thing
            ThreadPool.QueueUserWorkItem(ViewModel.GetReleaseNotesText, _releaseNotesUrl);

            // Check to see we are gonna need an extra firmware update
            int numberOfUpdates = _package.NumberOfFirmwareUpdates(_firmwareVersion);

            // Warn the user that they will need to update more than once
            if (numberOfUpdates > 1)
            {
                // The update count fills the format slot of the resource, e.g. a count of 3 is
                // passed as {0}.
                var message = String.Format(MainResource.FMW_017_02, numberOfUpdates);

                // The box returns the user's choice, so it waits; the timer below only starts once
                // the warning is dismissed.
                m_uiService.LoadErrorMessageBox(MainResource.FMW_017_01, message, MainResource.CTA_012, "");
            }

            // Register for the loaded timer
            _loadedTimer.Elapsed += loadedTimer_Elapsed;
            // Keeps polling until _loadText is non-empty; see loadedTimer_Elapsed.
            _loadedTimer.Start();
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            ViewModel.GotReleaseNotes -= AcquiredReleaseNotes;
            // Disposes the timer and view model, so this control can't be shown again once it
            // unloads.
            Dispose();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            m_uiService.DeviceConfigCloseAction();

            // Blocks further clicks while the flow closes.
            grdButtons.IsHitTestVisible = false;

            ViewModel.LoadingScreen = true;
        }

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            // Check to see if the computer is on battery power
            if (PowerStatusController.OnBatteryPower)
            {
                // Register for the poll
                PowerStatusController.DevicePluggedInDetected += ComputerPluggedIn;
                // Polling starts before the warning so that plugging in can close the box through
                // ComputerPluggedIn.
                PowerStatusController.BeginPollingForPower();

                // Let's hide what webBrowser that's going on ...
                ViewModel.HideWebBrowser = true;

                // ... and warn the user
                m_uiService.LoadErrorMessageBox(MainResource.FMW_016_01, MainResource.FMW_016_02 ,MainResource.CTA_004);

                // Reset the UI when there is a popup unloaded
                ViewModel.HideWebBrowser = false;

                // Stop the power check callback - just in cae the user hits cancel
                PowerStatusController.DevicePluggedInDetected -= ComputerPluggedIn;
                // Reached once the box has closed, whether by the user or by ComputerPluggedIn, so
                // the poll never outlives the warning.
                PowerStatusController.StopPollingForPower();

                // If the laptop was plugged in, ComputerPluggedIn has already loaded the next
                // view; if the user cancelled, they stay on this page.
                return;
            }

            LoadNextView();
        }

        private void loadedTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Detached first so that ticks firing while this runs do nothing. The timer keeps
            // ticking, since AutoReset defaults to true.
            _loadedTimer.Elapsed -= loadedTimer_Elapsed;
            ViewModel.LoadingScreen = false;

            // Stays empty until AcquiredReleaseNotes sets it, so polling goes on.
            if (String.IsNullOrEmpty(_loadText))
            {
                _loadedTimer.Elapsed += loadedTimer_Elapsed;
                _loadedTimer.Start();

                _log.Info("loadedTimer_Elapsed:: loadText is NullOrEmpty");
            }
            else
            {
                _log.Info("loadedTimer_Elapsed:: loadText is NOT NullOrEmpty");
                // Invoke blocks this pool thread until the browser has navigated on the UI thread.
                Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        InvalidateVisual();

                        try
                        {
                            // Repeats the navigation done in AcquiredReleaseNotes, now after
                            // LoadingScreen has been cleared.
                            webBrowser.NavigateToString(_loadText);
                        }
                        catch (Exception ex)
                        {
                            // The error is only logged; the timer is stopped below either way.
                            _log.ErrorFormat("loadedTimer_Elapsed:: ex - {0}", ex);
                        }
                    }
                ));

                _loadedTimer.Stop();
            }
        }

        /// <summary>
        /// The browser is reached through the Dispatcher because this handler may run off the UI
        /// thread.
        /// </summary>
        private void AcquiredReleaseNotes(object sender, vmFirmware_WhatsNew.GotReleaseNotesEventArgs e)
        {
            if (e.DidReceiveNotes)
            {
                if (String.IsNullOrEmpty(e.ReceivedString))
                {
                    _log.Info("Release notes string empty");
                    // A single space rather than "" lets loadedTimer_Elapsed stop polling and show
                    // a blank page.
                    _loadText = " ";
                }
                else
                {
                    _log.Info("Acquired release notes");

                    _loadText = e.ReceivedString;

                    Dispatcher.Invoke((DispatcherPriority.Normal), new Action(() => webBrowser.NavigateToString(e.ReceivedString)));

                }
            }
            else
            {
                // Without notes, the whole configuration flow closes, not just this page.
                m_uiService.DeviceConfigCloseAction();
            }
        }

        /// <summary>
        /// Closing the box hands control back to btnNext_Click after its LoadErrorMessageBox call,
        /// which then stops polling again and returns.
        /// </summary>
        private void ComputerPluggedIn(object sender, EventArgs e)
        {
            // Close the warning message
            m_uiService.CloseErrorMessageBox();

            // Stop the power checking
            PowerStatusController.DevicePluggedInDetected -= ComputerPluggedIn;
            PowerStatusController.StopPollingForPower();

            // Load the next view
            LoadNextView();
        }

        #endregion

        /// <summary>
        /// Loads the next flow view, going to either the Zep Flow or the ISU Flow
        /// </summary>
        private void LoadNextView()
        {
            // Used when there is no speaker device (the stateData path) or when its flow is
            // neither Zep nor Isu.
            FirmwareUpdateViewItem enumValue = FirmwareUpdateViewItem.Firmware_ConnectToZeppelinAir;

            if (m_pDevice != null && m_pDevice.SpeakerDevice != null)
            {
                switch ((SpeakerModelFlow)m_pDevice.SpeakerDevice.GetFlowDetail())
                {
                    case SpeakerModelFlow.Zep:
                        enumValue = FirmwareUpdateViewItem.Firmware_FirmwareUpdate;
                        break;
                    case SpeakerModelFlow.Isu:
                        enumValue = FirmwareUpdateViewItem.Firmware_IsuFirmwareUpdate;
                        break;
                }
            }

            // Stops a second click from loading the next view twice.
            grdButtons.IsHitTestVisible = false;

            ViewModel.LoadingScreen = true;

            m_uiService.LoadFirmwareUpdateViewItem(enumValue, _package);
        }

        #region IFirmwareUpdateViewItem Members

        /// <summary>
        /// With no device, stateData must be a SpeakerInfoPackage, or the cast throws.
        /// </summary>
        public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService, object stateData)
        {
            m_uiService = uiService;
            m_pDevice = selectedDevice;

            if (m_pDevice == null || m_pDevice.SpeakerDevice == null)
            {

                _package = (SpeakerInformationManager.SpeakerInfoPackage)stateData;
                // With no device there is no version to read, so 1.00.00 is assumed, and this
                // drives the update count in UserControl_Loaded.
                _firmwareVersion = "1.00.00";
                _releaseNotesUrl = _package.MetadataForKey("release_notes");
                TCLinkLabelControl.Text = String.Format(MainResource.FMW_001_03, _ddsBase.GetSupportUrl("support", new Dictionary<string, string> {{"model", "ZeppelinAir"}}));

            }
            else
            {
                _package = selectedDevice.SpeakerDevice.InfoPackage();
                _firmwareVersion = selectedDevice.SpeakerDevice.FullFirmwareVersion;

                // No firmware version reported over WF, so treat the speaker as being on 1.00.00
                if (String.IsNullOrEmpty(_firmwareVersion) && selectedDevice.SpeakerDevice.ConnectionType == SpeakerConnectionType.ApConnection)
                    _firmwareVersion = "1.00.00";

                _releaseNotesUrl = selectedDevice.SpeakerDevice.FirmwareMetadataForKey("release_notes");
                TCLinkLabelControl.Text = String.Format(MainResource.FMW_001_03, _ddsBase.GetSupportUrl("support", new Dictionary<string, string> {{"model", selectedDevice.SpeakerDevice.ProductCode()}}));
            }

            // Created last because it needs _package.
            ViewModel = new vmFirmware_WhatsNew(_package);
            DataContext = ViewModel;
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// No finalizer is declared, so a false argument releases nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                ViewModel.Dispose();

                _loadedTimer.Stop();
                _loadedTimer.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }

}
