/*
 * Runs a firmware update for one speaker and shows its progress. InitializeView sets the device,
 * the UI service and the shared upgrade record. The start button then checks battery power and the
 * device preconditions, fills in the record, and turns on guards for power loss, sign-out, sleep
 * and window closing. BeginFirmwareUpdate then passes this control to ApplyFirmware as the
 * progress callback. The progress callbacks move the view model through its download and update
 * flags. The error callbacks and SpeakerReady move to another view through the UI service.
 * InitializeView must run before any other member, because they all use the fields it sets.
 */
using RenviNix.Classes;
using RenviNix.Interfaces;
using EvviLio.ClassExtentions;
using EvviLio.Classes.Controller;
using EvviLio.Classes.ViewModel;
using EvviLio.CustomUIControls;
using EvviLio.Dds;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;
using EvviLio.Resources;
using DdsBase.Portable;
using Logger.Core;
using SpeakerInformationManager;
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Timer = System.Timers.Timer;

namespace EvviLio.Classes.UserControlView.FirmwareFlow
{
	public partial class ucFirmware_IsuFirmwareUpdate : UserControl, IFirmwareUpdateViewItem, IFirmwareProgressCallback
	{
        private readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private ISpeakerDevice _device;
        private IUIService _uiService;
        private IFirmwareInitiate _firmwareUpdateInterface;
	    private readonly vmFirmware_FirmwareUpdate _viewModel;

	    /// <summary>
	    /// Upgrade record from the UI service that is shared across attempts. It holds the MAC, the
	    /// initial and final firmware versions, the attempt count and the current device, and
	    /// SpeakerReady uses them for the upgrade log.
	    /// </summary>
	    private DdsDataFirmwareUpgradeStoredData _storedData;
        private SpeakerInfoPackage _currentPackage;
	    private bool _computerLostPlug;

        public ucFirmware_IsuFirmwareUpdate()
        {
            InitializeComponent();

            _viewModel = new vmFirmware_FirmwareUpdate();
            DataContext = _viewModel;

            // The DDS base is needed here only to look up the support URL for "terms" that goes
            // into the link label.
            var ddsBase = ((IDdsProvider)new DdsProvider()).GetDdsBase();

            TCLinkLabelControl.Text = string.Format(MainResource.FMW_008_04, ddsBase.GetSupportUrl("terms"));
            _viewModel.FirmwareText = MainResource.FMW_008_05;
        }

        public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService, object stateData = null)
        {
            _device = selectedDevice.SpeakerDevice;
            _uiService = uiService;

            _storedData = _uiService.GetUpgradeDataDetails();

            // Stays an empty string when there is no device, so the fallback below then writes an
            // empty MAC.
            var upgradedDevice ="";
            
            if (_device != null)
            {
                upgradedDevice = _device.SmallMACAddress();
            }

            // Keeps a MAC that is already recorded and fills it only when it is empty. For
            // example, a stored "a1b2" stays, even if the current device reports another value.
            _storedData.macAddress = string.IsNullOrEmpty(_storedData.macAddress) ? upgradedDevice : _storedData.macAddress;

            _firmwareUpdateInterface = new SpeakerInterface_ISUFirmwareUpdate(_device);
            // The same package is given to the update interface and kept for SpeakerReady, which
            // reads its "firmware" metadata as a fallback.
            _currentPackage = _device.InfoPackage();
            _firmwareUpdateInterface.SpeakerPackage = _currentPackage;
        }


        public void BeginFirmwareUpdate()
        {
            _log.Info("BeginFirmwareUpdate has been called");

            // The preconditions are checked again here, so a caller reaching BeginFirmwareUpdate
            // without the start button still gets the not-found view when the check fails.
            if (_firmwareUpdateInterface.PreConditions())
            {
                //Start firmware flow
                _viewModel.FirmwareText = MainResource.FMW_008_11;
                // Passing this control as the callback routes the progress, error and ready
                // notifications from the update interface back into the methods below.
                _firmwareUpdateInterface.ApplyFirmware(string.Empty, this);
            }
            else
            {
                _uiService.LoadFirmwareUpdateViewItem(Common.Enums.FirmwareUpdateViewItem.Firmware_CouldNotFindYourDevice, _firmwareUpdateInterface);
            }
        }

        public void SpeakerRebooting(ISpeakerDevice pDevice, bool lastTime = false)
        {
            // Not used for ISU
        }

        public void FirmwareUploading(ISpeakerDevice pDevice, int pStage, float pProgressPercentage)
        {
            // Not used for ISU
        }

        public void FirmwareError(ISpeakerDevice pDevice, ErrorStates pError)
        {
            // DownloadError maps to DownloadInterrupted and LostDevice maps to LostYourDevice.
            // Every other state gets the generic ISU error view. The update interface is passed on
            // as the next view's state data.
            Common.Enums.FirmwareUpdateViewItem errorState;

            switch (pError)
            {
                case ErrorStates.DownloadError:
                    _log.Error("FirmwareError:: Download error occurred");
                    errorState = Common.Enums.FirmwareUpdateViewItem.Firmware_DownloadInterrupted;
                    break;

                case ErrorStates.LostDevice:
                    _log.Error("FirmwareError:: Device has been lost");
                    errorState = Common.Enums.FirmwareUpdateViewItem.Firmware_LostYourDevice;
                    break;

                default:
                    _log.Error("FirmwareError:: Firmware error hit");
                    errorState = Common.Enums.FirmwareUpdateViewItem.Firmware_IsuFirmwareError;
                    break;
            }

            _uiService.LoadFirmwareUpdateViewItem(errorState, _firmwareUpdateInterface);
        }

        public void FirmwareError(ISpeakerDevice pDevice, Exception pException, string pError)
        {
            // This overload logs the exception and the message, and always shows the generic ISU
            // error view.
            _log.ErrorFormat("FirmwareError:: [{0}] - [{1}]", pException, pError);
            _uiService.LoadFirmwareUpdateViewItem(Common.Enums.FirmwareUpdateViewItem.Firmware_IsuFirmwareError, _firmwareUpdateInterface);
        }

        public void FirmwareUpdatingProgress(ISpeakerDevice pDevice, int pStage, float pProgressPercentage)
        {
            string newLabel;
            // Stage 1 marks downloading. Stage 2 marks the download done and the update started.
            // Stage 3 marks the update done. Any other stage blanks the label but still passes the
            // percentage through. For example, stage 2 at 40.5 sets the label to FMW_008_12 and
            // Progress to 40.5. The flags are only ever set to true here.
            switch (pStage)
            {
                case 1:

                    newLabel = MainResource.FMW_008_11;
                    _viewModel.DownloadingState = true;
                    break;
                case 2:
                    newLabel = MainResource.FMW_008_12;
                    _viewModel.DownloadingDone = true;
                    _viewModel.UpdatingState = true;
                    break;
                case 3:
                    newLabel = MainResource.FMW_008_10;
                    _viewModel.UpdatingDone = true;
                    break;
                default:
                    newLabel = String.Empty;
                    break;
            }

            // Writes only when the value changes, so repeated callbacks with the same stage and
            // percentage leave the view model untouched.
            if (_viewModel.FirmwareText != newLabel)
            {
                _viewModel.FirmwareText = newLabel;
            }

            // This is an exact float comparison, so any change in the percentage is written.
            if (_viewModel.Progress.Equals(pProgressPercentage) == false)
            {
                _viewModel.Progress = pProgressPercentage;
            }
        }

        public void SpeakerReady(ISpeakerDevice pDevice)
        {
            // Uses the target version recorded when the update started, and falls back to the
            // package's "firmware" metadata when that version is empty.
            var finalFirmwareVersion = string.IsNullOrEmpty(_storedData.finalFirmwareVersion)
                ? _currentPackage.MetadataForKey("firmware")
                : _storedData.finalFirmwareVersion;

            // A StartTime of DateTime.MinValue means no timing was recorded, so the upgrade log
            // entry is skipped. Otherwise the entry gets the formatted start time and the duration
            // in whole and fractional seconds.
            if (_firmwareUpdateInterface.StartTime != DateTime.MinValue)
            {
                DDSData_FirmwareUpgrade.Log(_firmwareUpdateInterface.StartTime.ToString("yyyy/MM/dd HH:mm:ss"), _storedData.macAddress, _storedData.initialFirmwareVersion,
                                            finalFirmwareVersion, _storedData.attempts.ToString(), _firmwareUpdateInterface.Duration.TotalSeconds.ToString());    
            }

            // Resets the stored upgrade details to empty strings and a zero count once the speaker
            // is ready.
            _uiService.SetUpgradeDataDetails(String.Empty, String.Empty, String.Empty, 0, true);
            // The update type set by the start button is passed as the completion view's state
            // data.
            _uiService.LoadFirmwareUpdateViewItem(Common.Enums.FirmwareUpdateViewItem.Firmware_UpdateComplete, _viewModel.UpdateType);
        }

        public void FirmwareUpdatingMcuVersion(string pMcuFirmwareVersion)
        {
            // Not used for ISU
        }

        public void TotalSteps(int pTotalSteps)
        {
            // Not used for ISU
        }

        private void btnStart_OnClick(object sender, RoutedEventArgs e)
        {
            // Starting on battery is refused with a message and nothing else happens.
            if (PowerStatusController.OnBatteryPower)
            {
                _uiService.LoadErrorMessageBox(MainResource.FMW_016_01, MainResource.FMW_016_02, MainResource.CTA_004, "", "");
                return;
            }

            if (_firmwareUpdateInterface.PreConditions())
            {
                // Casts the interface's firmware type straight into the view-model enum, so the
                // two rely on matching numeric values.
                _viewModel.UpdateType = (vmFirmware_FirmwareUpdate.UpdateTypeEnum)_firmwareUpdateInterface.FIRMWARE_TYPE;

                // The record is filled only when no current device is recorded. Otherwise the
                // earlier versions and MAC are kept and the attempt count keeps growing. For
                // example, a first start takes it from 0 to 1 and a later start from 1 to 2.
                if (_storedData.CurrentDevice == null)
                {
                    _storedData.attempts = 0;
                    _storedData.initialFirmwareVersion = String.Empty;
                    _storedData.finalFirmwareVersion = String.Empty;
                    _storedData.macAddress = String.Empty;

                    if (_device != null)
                    {
                        _storedData.macAddress = _device.SmallMACAddress();
                        _storedData.finalFirmwareVersion = _device.GetUpgradingToFirmware();
                        _storedData.initialFirmwareVersion = _device.FullFirmwareVersion;
                        _storedData.CurrentDevice = _device;    
                    }
                }

                _viewModel.InProgress = true;
                _storedData.attempts++;

                // These guards stay on until the Unloaded handler removes them.
                PowerStatusController.DeviceNoLongerPluggedIn += ComputerLostPower;
                PowerStatusController.BeginPollingForPower();
                WindowsStateController.ListenForSignout(true);
                WindowsStateController.StopWindowsSleeping();

                // Lets OnClosing block the main window from closing while the update runs.
                App.Instance.BWSetup.Closing += OnClosing;
                
                BeginFirmwareUpdate();
            }
            else
            {
                _uiService.LoadFirmwareUpdateViewItem(Common.Enums.FirmwareUpdateViewItem.Firmware_CouldNotFindYourDevice, _firmwareUpdateInterface);
            }
        }

        private void btnCancel_OnClick(object sender, RoutedEventArgs e)
        {
            _uiService.DeviceConfigCloseAction();
        }

        private void ComputerLostPower(object sender, EventArgs e)
        {

            if (!_computerLostPlug)
            {
                _uiService.LoadErrorMessageBox(MainResource.FMW_016_01,
                                              MainResource.FMW_016_02, MainResource.CTA_004, "", "");
                _computerLostPlug = true;
            }

            _computerLostPlug = false;
        }

        private void OnClosing(object sender, CancelEventArgs cancelEventArgs)
        {
            // Cancels the close only when CancelSignOut is true; otherwise the window closes as
            // usual.
            if (!WindowsStateController.CancelSignOut) return;

            cancelEventArgs.Cancel = true;
            _uiService.LoadErrorMessageBox(MainResource.FMW_018_01, MainResource.FMW_020_01, MainResource.CTA_012, "", "");
        }

        private void UcFirmware_IsuFirmwareUpdate_OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Undoes each subscription and system setting made by the start button. Removing a
            // handler that was never added is harmless, so this also holds when start was never
            // clicked.
            PowerStatusController.DeviceNoLongerPluggedIn -= ComputerLostPower;
            PowerStatusController.StopPollingForPower();
            WindowsStateController.StopListenForSignout();
            WindowsStateController.LetWindowsSleep();

            App.Instance.BWSetup.Closing -= OnClosing;
        }
    }
}
