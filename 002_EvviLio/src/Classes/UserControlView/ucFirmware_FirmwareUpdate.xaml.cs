/*
 * Runs a firmware update page: it downloads a firmware package, hands the file to a USB or
 * over-the-air update interface, and turns that interface's callbacks into progress and status
 * text on the view model. InitializeView must run before the control loads, because it chooses the
 * interface and package and may resume an update that is already running. Starting the update
 * subscribes to download, power, sign-out and window-closing events, and unloading removes them
 * again. SpeakerReady or FirmwareError end the page by navigating onward, and TotalSteps reserves
 * the first third of the bar and splits the rest across the update stages.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using EvviLio.Classes.Controller;
using EvviLio.Classes.ViewModel;
using EvviLio.Common;
using EvviLio.CustomUIControls;
using EvviLio.Dds;
using EvviLio.ClassExtentions;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;
using EvviLio.Resources;
using DdsBase.Portable;
using SpeakerInformationManager;
using RenviNix.Interfaces;
using RenviNix.Classes;

namespace EvviLio.Classes.UserControlView
{
    /// <summary>
    /// Interaction logic for ucFirmware_FirmwareUpdate.xaml
    /// </summary>
    public partial class ucFirmware_FirmwareUpdate : UserControl, IFirmwareUpdateViewItem, IFirmwareProgressCallback
    {
        private readonly Logger.Core.ILog _log = Logger.Core.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private IUIService m_uiService;
        private ISpeakerDeviceViewItem m_pDevice;
        private IFirmwareInitiate _firmwareUpdateInterface;
        private vmFirmware_FirmwareUpdate ViewModel;
        private SpeakerInfoPackage currentPackage = null;
        private DdsDataFirmwareUpgradeStoredData _storedData;
        private bool _computerLostPlug;
        /// <summary>
        /// The update stage last seen by FirmwareUpdatingProgress. TotalSteps sets it to 1, and
        /// after that it only moves upward.
        /// </summary>
        private int _currentStep;
        private int _numberOfSteps;
        /// <summary>
        /// The bar width of one update stage: two thirds of Maximum divided by the number of
        /// stages.
        /// </summary>
        private float _maximumValuePerStep;

        /// <summary>
        /// _downloadValue is the bar position where the update stages begin (one third of Maximum),
        /// _baseValue is where the current stage began, and _incAmount is the bar distance for one
        /// percent of a stage. TotalSteps sets all three.
        /// </summary>
        private float _downloadValue;
        private float _baseValue;
        private float _incAmount;

        /// <summary>
        /// The view model becomes the DataContext before InitializeComponent, so XAML bindings
        /// resolve against it from the start. The terms link text is then built from the support
        /// URL looked up under the "terms" key.
        /// </summary>
        public ucFirmware_FirmwareUpdate()
        {
            ViewModel = new vmFirmware_FirmwareUpdate();
            DataContext = ViewModel;
            InitializeComponent();

            IDdsBase ddsBase = ((IDdsProvider)new DdsProvider()).GetDdsBase();
            TCLinkLabelControl.Text = string.Format(MainResource.FMW_008_04, ddsBase.GetSupportUrl("terms"));
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Relies on InitializeView having set m_pDevice. When an update is already in
            // progress, the text set by ConnectToCurrentUpdate is left as it is.
            if (!m_pDevice.SpeakerDevice.FirmwareUpdateIsInProgress)
                ViewModel.FirmwareText = EvviLio.Resources.MainResource.FMW_008_05;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Undoes the subscriptions made in btnStart_Click and BeginFirmwareUpdate and lets
            // Windows sleep again. The package handlers may already have been removed on download
            // completion, and removing a handler that is not attached has no effect in C#.
            if (currentPackage != null)
            {
                currentPackage.SpeakerInfoDownloadComplete -= SpeakerPackage_SpeakerInfoDownloadComplete;
                currentPackage.SpeakerInfoDownloadError -= SpeakerPackage_SpeakerInfoDownloadError;
                currentPackage.SpeakerInfoDownloadProgress -= SpeakerPackage_SpeakerInfoDownloadProgress;
            }

            PowerStatusController.DeviceNoLongerPluggedIn -= ComputerLostPower;
            PowerStatusController.StopPollingForPower();
            WindowsStateController.StopListenForSignout();
            WindowsStateController.LetWindowsSleep();
            App.Instance.BWSetup.Closing -= OnClosing;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            m_uiService.DeviceConfigCloseAction();
        }

        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            // Refuses to start on battery power. Otherwise it checks the interface's
            // preconditions, and if they fail it shows the could-not-find page with the interface
            // as state data.
            if (PowerStatusController.OnBatteryPower)
            {
                m_uiService.LoadErrorMessageBox(MainResource.FMW_016_01, MainResource.FMW_016_02, MainResource.CTA_004);
            }
            else
            {
                if (_firmwareUpdateInterface.PreConditions())
                {
                    ViewModel.UpdateType = (vmFirmware_FirmwareUpdate.UpdateTypeEnum)_firmwareUpdateInterface.FIRMWARE_TYPE;

                    // add data object to data logger
                    if (_storedData.CurrentDevice == null)
                    {
                        // Log data is reset only while no device is recorded, so a retry keeps the
                        // first attempt's starting version and MAC while the attempt count keeps
                        // growing.
                        _storedData.attempts = 0;

                        _storedData.initialFirmwareVersion = "";
                        _storedData.finalFirmwareVersion = "";
                        _storedData.macAddress = "";

                        if (ViewModel.UpdateType == vmFirmware_FirmwareUpdate.UpdateTypeEnum.Usb)
                            _storedData.CurrentDevice = SpeakerInterface_USBFirmwareUpdate.CurrentUsbDevice;
                        
                        if (m_pDevice != null && m_pDevice.SpeakerDevice != null)
                        {
                            // A speaker reporting the fixed literal MAC is logged as "USB DFU";
                            // any other speaker is stored in its short MAC form.
                            _storedData.macAddress = m_pDevice.SpeakerDevice.MacAddress == "EC:66:D1:00:00:00" ? "USB DFU" : m_pDevice.SpeakerDevice.SmallMACAddress();
                            _storedData.finalFirmwareVersion = m_pDevice.SpeakerDevice.GetUpgradingToFirmware();

                            // Only OTA records the speaker itself as CurrentDevice here, because
                            // USB already took CurrentUsbDevice above. Both record the installed
                            // version as the starting version.
                            if (ViewModel.UpdateType == vmFirmware_FirmwareUpdate.UpdateTypeEnum.Ota)
                            {
                                _storedData.initialFirmwareVersion = m_pDevice.SpeakerDevice.FullFirmwareVersion;
                                _storedData.CurrentDevice = m_pDevice.SpeakerDevice;
                            }
                            else if (ViewModel.UpdateType == vmFirmware_FirmwareUpdate.UpdateTypeEnum.Usb)
                                _storedData.initialFirmwareVersion = m_pDevice.SpeakerDevice.FullFirmwareVersion;
                        }
                    }

                    ViewModel.InProgress = true;

                    // Incremented on every start, retries included, and later written to the
                    // upgrade log by SpeakerReady.
                    _storedData.attempts++;

                    // Power polling, sign-out listening, sleep blocking and the close handler all
                    // stay active until UserControl_Unloaded reverses them.
                    PowerStatusController.DeviceNoLongerPluggedIn += ComputerLostPower;
                    PowerStatusController.BeginPollingForPower();

                    WindowsStateController.ListenForSignout(true);
                    WindowsStateController.StopWindowsSleeping();
                    App.Instance.BWSetup.Closing += OnClosing;

                    this.BeginFirmwareUpdate();
                }
                else
                {
                    m_uiService.LoadFirmwareUpdateViewItem(Common.Enums.FirmwareUpdateViewItem.Firmware_CouldNotFindYourDevice, _firmwareUpdateInterface);
                }
            }
        }

        private void ComputerLostPower(object sender, EventArgs e)
        {
            // Shows the on-battery message when the power poller reports that the computer was
            // unplugged.
            if (!_computerLostPlug)
            {
                m_uiService.LoadErrorMessageBox(MainResource.FMW_016_01, MainResource.FMW_016_02, MainResource.CTA_004);

                _computerLostPlug = true;
            }

            _computerLostPlug = false;
        }

        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs cancelEventArgs)
        {
            // While the sign-out cancel flag is set, closing the main window is cancelled and an
            // error message is shown instead.
            if (WindowsStateController.CancelSignOut)
            {
                cancelEventArgs.Cancel = true;
                m_uiService.LoadErrorMessageBox(MainResource.FMW_018_01, MainResource.FMW_020_01, MainResource.CTA_012);
            }
        }

        private void BeginFirmwareUpdate()
        {
            // Handlers are attached before DownloadFirmware is called, so progress, error and
            // completion events from the download reach this page. currentPackage must already
            // have been set by InitializeView.
            currentPackage.SpeakerInfoDownloadComplete += SpeakerPackage_SpeakerInfoDownloadComplete;
            currentPackage.SpeakerInfoDownloadError += SpeakerPackage_SpeakerInfoDownloadError;
            currentPackage.SpeakerInfoDownloadProgress += SpeakerPackage_SpeakerInfoDownloadProgress;

            _log.Info("DownloadFirmware:: Initiating download of firmware");

            // set viewmodel values       
            ViewModel.FirmwareText = MainResource.FMW_008_06;
            ViewModel.DownloadingState = true;

            // Begin download process
            m_pDevice.SpeakerDevice.DownloadFirmware();
        }

        private void ConnectToCurrentUpdate()
        {
            // set viewmodel values            
            ViewModel.InProgress = true;
            // Resumes an update that was already running when the page opened. It marks download
            // and sending as done, assumes four stages and places the bar at two thirds of
            // Maximum; for example, a Maximum of 400 gives progress 266.67.
            ViewModel.DownloadingState = true;
            ViewModel.DownloadingDone = true;
            ViewModel.SendingState = true;
            ViewModel.SendingDone = true;
            ViewModel.FirmwareText = MainResource.FMW_008_08;
            ViewModel.UpdateType = (vmFirmware_FirmwareUpdate.UpdateTypeEnum)_firmwareUpdateInterface.FIRMWARE_TYPE;

            this.TotalSteps(4);
            ViewModel.Progress = (float)((ViewModel.Maximum / 3f) * 2);

            // After a scan, if the speaker's MAC is not yet among the LAN speakers, ApplyFirmware
            // runs on a thread-pool thread to reattach through this control's callbacks. If the
            // speaker is found, the update counts as finished and the complete page is shown.
            WirelessStateController.Scan();

            // begin search for device
            if (App.Instance.Model.Carousel.GetLanSpeaker(m_pDevice.SpeakerDevice.MacAddress, false) == null)
            {
                ThreadPool.QueueUserWorkItem(ReconnectingToCurrentUpdate);
            }
            else
            {
                m_uiService.SetUpgradeDataDetails("", "", "", 0, true);
                currentPackage.DumpFirmwareFolder();

                m_pDevice.SpeakerDevice.FirmwareUpdateIsInProgress = false;
                m_uiService.LoadFirmwareUpdateViewItem(Common.Enums.FirmwareUpdateViewItem.Firmware_UpdateComplete, ViewModel.UpdateType);
            }
        }

        private void ReconnectingToCurrentUpdate(object state)
        {
            // Runs on a thread-pool thread, so ApplyFirmware starts here off the UI thread and
            // with no file location.
            _firmwareUpdateInterface.ApplyFirmware(null, this);
        }

        void SpeakerPackage_SpeakerInfoDownloadProgress(object sender, SpeakerInfoDownloadProgressEventArgs e)
        {
            // A zero FileSize is only logged before the division.
            if (e.FileSize == 0)
                _log.Error("FileSize is 0!");

            // Maps download progress onto 0 to 33.3 of the bar; for example, 512 of 1024 bytes
            // gives 0.5 × 100 / 3 = 16.67.
            ViewModel.Progress = (((float)e.Progress / (float)e.FileSize) * 100) / 3;
        }

        void SpeakerPackage_SpeakerInfoDownloadComplete(object sender, SpeakerInfoDownloadCompleteEventArgs e)
        {
            // unsubscribe from events
            currentPackage.SpeakerInfoDownloadComplete -= SpeakerPackage_SpeakerInfoDownloadComplete;
            // The handlers are removed first, so further events from this package no longer reach
            // the page.
            currentPackage.SpeakerInfoDownloadError -= SpeakerPackage_SpeakerInfoDownloadError;
            currentPackage.SpeakerInfoDownloadProgress -= SpeakerPackage_SpeakerInfoDownloadProgress;

            ViewModel.DownloadingDone = true;
            _log.Info("SpeakerPackage_SpeakerInfoDownloadComplete:: Download successful");

            // Preconditions are checked again before applying the downloaded file. If they now
            // fail, the downloaded folder is dumped and the could-not-find page is shown.
            if (_firmwareUpdateInterface.PreConditions())
            {
                ViewModel.SendingState = true;
                ViewModel.FirmwareText = MainResource.FMW_008_07;
                _firmwareUpdateInterface.ApplyFirmware(e.FileLocation, this);
            }
            else
            {
                currentPackage.DumpFirmwareFolder();
                m_uiService.LoadFirmwareUpdateViewItem(Common.Enums.FirmwareUpdateViewItem.Firmware_CouldNotFindYourDevice, _firmwareUpdateInterface);
            }
        }

        void SpeakerPackage_SpeakerInfoDownloadError(object sender, SpeakerInfoDownloadErrorEventArgs e)
        {
            _log.ErrorFormat("SpeakerPackage_SpeakerInfoDownloadError:: Download error occured - {0} : {1}", e.ErrorCode, e.ErrorDescription);

            // Codes 301 and 403 are treated as a corrupt file, which also dumps the firmware
            // folder; every other code is handled as a plain download error.
            switch (e.ErrorCode)
            {
                case 301:
                case 403:
                    FirmwareError(null, ErrorStates.FileCorrupt);
                    break;
                default:
                    FirmwareError(null, ErrorStates.DownloadError);
                    break;
            }
        }

        #region IFirmwareProgressCallback
        public void SpeakerReady(ISpeakerDevice pDevice)
        {
            // The logged target version is the stored one, or the package's "firmware" metadata
            // when none was stored.
            string versionDownloaded = string.IsNullOrEmpty(_storedData.finalFirmwareVersion) ? currentPackage.MetadataForKey("firmware") : _storedData.finalFirmwareVersion;

            // The upgrade log entry is written only when the interface recorded a start time.
            // After that, the upgrade details are overwritten with empty values, the folder is
            // dumped, the in-progress flag is cleared and the complete page is shown.
            if (_firmwareUpdateInterface.StartTime != DateTime.MinValue)
            {
                DDSData_FirmwareUpgrade.Log(_firmwareUpdateInterface.StartTime.ToString("yyyy/MM/dd HH:mm:ss"), _storedData.macAddress, _storedData.initialFirmwareVersion, versionDownloaded, _storedData.attempts.ToString(),
                    _firmwareUpdateInterface.Duration.TotalSeconds.ToString());
            }

            m_uiService.SetUpgradeDataDetails("", "", "", 0, true);
            currentPackage.DumpFirmwareFolder();
            m_pDevice.SpeakerDevice.FirmwareUpdateIsInProgress = false;
            m_uiService.LoadFirmwareUpdateViewItem(Common.Enums.FirmwareUpdateViewItem.Firmware_UpdateComplete, ViewModel.UpdateType);
        }

        public void FirmwareError(ISpeakerDevice pDevice, Exception pException, string pError)
        {
            // This overload only logs the error and does not navigate away.
            _log.ErrorFormat("FirmwareError:: Error {0}", pError);
        }

        public void FirmwareError(ISpeakerDevice pDevice, ErrorStates pError)
        {
            // DownloadError and unknown states leave the firmware folder in place, while
            // FileCorrupt, LostDevice and RespondsPing dump it first. Unknown states share the
            // lost-device page.
            switch (pError)
            {
                case ErrorStates.DownloadError:
                    _log.Error("FirmwareError:: Download produced an error");
                    m_uiService.LoadFirmwareUpdateViewItem(Common.Enums.FirmwareUpdateViewItem.Firmware_DownloadInterrupted, _firmwareUpdateInterface);
                    break;
                case ErrorStates.FileCorrupt:
                    _log.Error("FirmwareError:: File is corrupt");
                    currentPackage.DumpFirmwareFolder();
                    m_uiService.LoadFirmwareUpdateViewItem(Common.Enums.FirmwareUpdateViewItem.Firmware_FileCorrupt, _firmwareUpdateInterface);
                    break;
                case ErrorStates.LostDevice:
                    _log.Error("FirmwareError:: Device has been lost");
                    currentPackage.DumpFirmwareFolder();
                    m_uiService.LoadFirmwareUpdateViewItem(Common.Enums.FirmwareUpdateViewItem.Firmware_LostYourDevice, _firmwareUpdateInterface);
                    break;
                case ErrorStates.RespondsPing:
                    _log.Error("FirmwareError:: Device responding to ping");
                    currentPackage.DumpFirmwareFolder();
                    m_uiService.LoadFirmwareUpdateViewItem(Common.Enums.FirmwareUpdateViewItem.Firmware_Unresponsive, _firmwareUpdateInterface);
                    break;
                default:
                    _log.Error("FirmwareError:: Unknown hit");
                    m_uiService.LoadFirmwareUpdateViewItem(Common.Enums.FirmwareUpdateViewItem.Firmware_LostYourDevice, _firmwareUpdateInterface);
                    break;
            }
        }

        public void FirmwareUpdatingProgress(ISpeakerDevice pDevice, int pStage, float pProgressPercentage)
        {
            // Moves the bar forward, never back. On a new stage, the bar rises to at least that
            // stage's start and _baseValue is reset there; within a stage, the position is
            // _baseValue plus percentage × _incAmount. With 4 stages (Maximum 400), moving from
            // stage 1 to 2 gives at least 133.33 + 1 × 66.67 = 200, and 50% of stage 2 then gives
            // 200 + 50 × 0.667 = 233.33.
            if (pStage > _currentStep)
            {
                _log.InfoFormat("FirmwareUpdatingProgress:: Step is greater than current step\npStage - {0} : _currentStep - {1}", pStage, _currentStep);

                if (ViewModel.Progress < _downloadValue + (_currentStep * _maximumValuePerStep))
                {
                    ViewModel.Progress = _downloadValue + (_currentStep * _maximumValuePerStep);
                }

                _baseValue = ViewModel.Progress;

                _currentStep = pStage;
            }
            else if (ViewModel.Progress < _baseValue + (pProgressPercentage * _incAmount))
            {
                ViewModel.Progress = _baseValue + (pProgressPercentage * _incAmount);
                _log.InfoFormat("FirmwareUpdatingProgress:: NOT GREATER pStage - {0} : _currentStep - {1} : Progress - {2}", pStage, _currentStep,ViewModel.Progress);
            }

            // On the last stage the status text switches, and 100% there fills the bar completely.
            // Earlier stages only refresh the text through CheckProgress.
            if (pStage == _numberOfSteps && pProgressPercentage == 100)
            {
                ViewModel.FirmwareText = MainResource.FMW_008_10;
                ViewModel.UpdatingDone = true;
                ViewModel.SendingDone = true;
                ViewModel.UpdatingState = true;

                ViewModel.Progress = (float)ViewModel.Maximum;
            }
            else if (pStage == _numberOfSteps)
            {
                ViewModel.FirmwareText = MainResource.FMW_008_09;
                ViewModel.SendingDone = true;
                ViewModel.UpdatingState = true;
            }
            else
            {
                CheckProgress(pProgressPercentage);            
            }
        }

        public void FirmwareUploading(ISpeakerDevice pDevice, int pStage, float pProgressPercentage)
        {
            // Uses the same never-backwards rule as within a stage of FirmwareUpdatingProgress,
            // but has no stage changes. The text is left unchanged during the last stage.
            if (ViewModel.Progress < _baseValue + (pProgressPercentage * _incAmount))
            {
                ViewModel.Progress = _baseValue + (pProgressPercentage * _incAmount);
            }

            CheckProgress(pProgressPercentage, pStage == _numberOfSteps);

            _log.InfoFormat("Update Process :: Step {0} - {1} / {2}", pStage, ViewModel.Progress, ViewModel.Maximum);
        }

        private void CheckProgress(float pProgress, bool pFinalizing = false)
        {
            if (pFinalizing)
            {
                return;
            }

            // USB picks the text from the stage's own percentage (below 50 or from 50 up). OTA
            // picks it from the overall bar (below half of Maximum or from half up).
            switch (ViewModel.UpdateType)
            {
                case vmFirmware_FirmwareUpdate.UpdateTypeEnum.Usb:
                    ViewModel.FirmwareText = pProgress < 50 ? MainResource.FMW_008_07 : MainResource.FMW_008_08;
                    break;
                case vmFirmware_FirmwareUpdate.UpdateTypeEnum.Ota:
                    ViewModel.FirmwareText = ViewModel.Progress < ViewModel.Maximum / 2.0 ? MainResource.FMW_008_07 : MainResource.FMW_008_08;
                    break;
            }
        }

        public void SpeakerRebooting(ISpeakerDevice pDevice, bool lastTime = false)
        {
            // Only the final reboot completes the bar; earlier reboots change nothing.
            if (lastTime)
            {
                ViewModel.FirmwareText = MainResource.FMW_008_10;
                ViewModel.UpdatingDone = true;
                ViewModel.SendingDone = true;
                ViewModel.UpdatingState = true;

                ViewModel.Progress = (float)ViewModel.Maximum;
            }
        }

        public void FirmwareUpdatingMcuVersion(string pMcuFirmwareVersion)
        {
            _log.InfoFormat("FirmwareUpdatingMCUVersion:: MCU Version detected as - {0}", pMcuFirmwareVersion.Trim());

            // Keeps the trimmed reported version as the starting version only if none was
            // recorded, so a value stored in btnStart_Click takes precedence.
            if (string.IsNullOrEmpty(_storedData.initialFirmwareVersion))
            {
                _storedData.initialFirmwareVersion = pMcuFirmwareVersion.Trim();
            }
        }

        public void TotalSteps(int pTotalSteps)
        {
            // Sizes the bar for pTotalSteps stages: Maximum is stages × 100 and the first third is
            // reserved. For 4 stages, Maximum is 400, the start is 133.33, one stage is 266.67 / 4
            // = 66.67, and one percent of a stage is 0.667.
            _numberOfSteps = pTotalSteps;
            ViewModel.Maximum = pTotalSteps * 100;

            ViewModel.Progress = _downloadValue = _baseValue = (float)(ViewModel.Maximum / 3f);

            _maximumValuePerStep = (ViewModel.Progress * 2) / pTotalSteps;

            _incAmount = _maximumValuePerStep / 100;
            _currentStep = 1;
            _log.InfoFormat("TotalSteps:: Max Value per step {0}", _maximumValuePerStep);
        }

        #endregion

        public void InitializeView(EvviLio.Interfaces.View.ISpeakerDeviceViewItem selectedDevice, IUIService uiService, object stateData)
        {
            m_uiService = uiService;
            m_pDevice = selectedDevice;

            string macAddress = "";

            if (m_pDevice != null && m_pDevice.SpeakerDevice != null)
            {
                macAddress = m_pDevice.SpeakerDevice.SmallMACAddress();
            }

            // Upgrade details come from the UI service; a MAC already stored there is kept, and
            // otherwise the device's short MAC is used.
            _storedData = m_uiService.GetUpgradeDataDetails();
            _storedData.macAddress =  string.IsNullOrEmpty(_storedData.macAddress) ? macAddress : _storedData.macAddress;

            // Only state data of exactly type SpeakerInterface_USBFirmwareUpdate selects USB with
            // its own package. Anything else builds an OTA interface from the device and its info
            // package, which needs a device with a SpeakerDevice, and resumes an update that is in
            // progress.
            if (stateData != null && stateData.GetType() == typeof(SpeakerInterface_USBFirmwareUpdate))
            {
                _firmwareUpdateInterface = stateData as SpeakerInterface_USBFirmwareUpdate;
                currentPackage = _firmwareUpdateInterface.SpeakerPackage as SpeakerInfoPackage; 
            }
            else
            {
                _firmwareUpdateInterface = new SpeakerInterface_OTAFirmwareUpdate(m_pDevice.SpeakerDevice);
                currentPackage = m_pDevice.SpeakerDevice.InfoPackage();

                if (m_pDevice.SpeakerDevice.FirmwareUpdateIsInProgress)
                {
                    ConnectToCurrentUpdate();
                }

            }
        }
    }
}
