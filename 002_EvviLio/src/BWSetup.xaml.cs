/*
 * Hosts the main window and acts as the UI service the views call back into. Each Load method
 * builds its view through the factory, runs the view's InitializeView with the selected speaker,
 * and places the view in one region, emptying the others. Calls from other threads go to the
 * window's dispatcher through OnUiThread. Discovery events feed the speaker list, but while a
 * speaker's details are edited they are queued under a lock and replayed once editing ends. A
 * firmware flow or an edit stops the WLAN scan timer, and EndFlow resets the selection, the
 * states, the scan interval and both flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using EvviLio.ClassExtentions;
using EvviLio.Classes;
using EvviLio.Classes.Controller;
using EvviLio.Classes.UserControlView;
using EvviLio.Common.Enums;
using EvviLio.Dds;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;
using EvviLio.Resources;
using Logger.Core;
using RenviNix.Classes;
using RenviNix.Interfaces;
using SpeakerInformationManager;

namespace EvviLio
{
    /// <summary>
    /// The main window and the UI service the views call. The device selector sits on the left; on
    /// the right one of the device-config, firmware and registration views shows (the registration
    /// steps over the registration master view), and help cards lie over everything. Each view is
    /// built by the ViewItemFactory and given the selected device, this service and its state data
    /// before it is shown. Views may call in from any thread: the work is done on the window's.
    /// </summary>
    public partial class BWSetup : Window, IUIService
    {
        /// <summary>Time between two WLAN scans unless a view asks for another.</summary>
        private const int ScanIntervalMs = 30000;

        private readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly IViewItemFactory _viewItemFactory = new ViewItemFactory();
        private readonly DdsDataFirmwareUpgradeStoredData _upgradeData = new DdsDataFirmwareUpgradeStoredData();
        /// <summary>
        /// The timer is not started here: UpdateScanTimer starts it, first through
        /// DeviceConfigCloseAction, EndFlow and SetFirmwareUpdating(false) in
        /// Window_SourceInitialized. Its ticks run on the UI thread.
        /// </summary>
        private readonly DispatcherTimer _scanTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ScanIntervalMs) };
        /// <summary>List changes that arrive while a speaker's details are edited; applied after.</summary>
        private readonly List<Action> _heldListChanges = new List<Action>();
        /// <summary>
        /// Made once in Window_SourceInitialized and initialised with no speaker. All discovery
        /// changes and MAC lookups go to this list view.
        /// </summary>
        private IAPWiFiDeviceDiscovered _deviceList;
        private ISpeakerDeviceViewItem _selectedDevice;
        /// <summary>
        /// Replaced as a whole by SetNameExistsList. It is empty until that runs, so
        /// NameExistsInCarousel returns false until then.
        /// </summary>
        private List<string> _nameExistsList = new List<string>();
        /// <summary>
        /// Set and read under the _heldListChanges lock, because discovery events may arrive on
        /// other threads. UpdateScanTimer reads it on the UI thread.
        /// </summary>
        private bool _updatingDetails;
        /// <summary>
        /// Written only on the UI thread by SetFirmwareUpdating. While it is true, the click
        /// handlers ignore speaker selections and rescans.
        /// </summary>
        private bool _firmwareUpdating;
        /// <summary>Counts region views initialised (Initialize).</summary>
        private int _viewsLoaded;

        /// <summary>Closes the error box that is open, as if no button was chosen.</summary>
        public event EventHandler CloseErrorBox;

        public BWSetup()
        {
            InitializeComponent();
            Title = MainResource.APP_001;
            _scanTimer.Tick += ScanTimer_Tick;
        }

        public DeviceConfigViewItem CurrentUPnPState { get; set; }

        public RegisterDeviceViewItem CurrentRegistrationState { get; set; }

        #region Window

        /// <summary>
        /// USB discovery needs the window's handle, so the model and the scanning start here.
        /// </summary>
        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            // The window handle exists only from SourceInitialized on. So App.Instance.Model,
            // which scanning, rescans and SetNameExistsList use, is null until this line has run.
            App.Instance.Model = new AppModel(HwndSource.FromHwnd(new WindowInteropHelper(this).Handle));
            App.Instance.Model.SpeakerDiscoveryFactory.OnDeviceFound += SpeakerDiscoveryFactory_OnDeviceFound;
            App.Instance.Model.SpeakerDiscoveryFactory.OnDeviceLost += SpeakerDiscoveryFactory_OnDeviceLost;

            _deviceList = (IAPWiFiDeviceDiscovered)_viewItemFactory.CreateDeviceSelectorViewItem(DeviceSelectorViewItem.AP_WiFi_device_discovered);
            _deviceList.InitializeView(null, this);

            // Ends any flow, which also starts the scan timer, and shows the no-speaker view
            // before discovery begins.
            DeviceConfigCloseAction();
            ShowSelector(DeviceSelectorViewItem.Scanning_for_WiFi_devices);
            App.Instance.Model.StartScanning();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            _scanTimer.Stop();
            // The timer is stopped first, so no tick scans after discovery has stopped.
            App.Instance.Model.StopScanning();
        }

        private void ScanTimer_Tick(object sender, EventArgs e)
        {
            // Each tick also replaces the scanning view with the list. The list therefore appears
            // after at most one interval, even if no speaker is found.
            WirelessStateController.Scan();
            ShowDeviceListAfterScanning();
        }

        private void SpeakerDiscoveryFactory_OnDeviceFound(ISpeakerDevice pDevice)
        {
            // The list change may be held while details are edited. Switching the view is always
            // posted to the dispatcher, since the event may come from a discovery thread.
            ChangeList(() => _deviceList.onDeviceFound(pDevice));
            Dispatcher.BeginInvoke(new Action(ShowDeviceListAfterScanning));
        }

        private void SpeakerDiscoveryFactory_OnDeviceLost(ISpeakerDevice pDevice)
        {
            // A loss only changes the list and never switches the selector view.
            ChangeList(() => _deviceList.onDeviceLost(pDevice));
        }

        /// <summary>
        /// The flag check and the queueing happen under the same lock that
        /// SpeakerDevice_UpdateDetailsFinished takes to clear the flag and take the queue. So each
        /// change is either queued before the queue is taken or applied here, and none is lost. An
        /// unheld change runs on the caller's thread, outside the lock.
        /// </summary>
        private void ChangeList(Action change)
        {
            lock (_heldListChanges)
            {
                if (_updatingDetails)
                {
                    _heldListChanges.Add(change);
                    return;
                }
            }
            change();
        }

        /// <summary>The scanning view gives way to the list at the first speaker or scan.</summary>
        private void ShowDeviceListAfterScanning()
        {
            // Any other selector view, such as a selected speaker, is left as it is.
            if (DeviceSelectorRegion.Content is ucScanningforWiFidevices)
            {
                ShowSelector(DeviceSelectorViewItem.AP_WiFi_device_discovered);
            }
        }

        /// <summary>The WLAN scans run unless a firmware update or an edit is under way.</summary>
        private void UpdateScanTimer()
        {
            // Either flag alone keeps the timer stopped. For example, when a firmware flow ends
            // while an edit is still open, scanning stays off.
            if (_firmwareUpdating || _updatingDetails)
            {
                _scanTimer.Stop();
            }
            else
            {
                _scanTimer.Start();
            }
        }

        private void OnUiThread(Action action)
        {
            if (Dispatcher.CheckAccess())
            {
                // Already on the UI thread, the action runs at once, so nested calls from view
                // code don't deadlock.
                action();
            }
            else
            {
                // Invoke blocks until the action is done. GetDeviceByMACId and EndFlow's callers
                // rely on that to see its effects right away.
                Dispatcher.Invoke(action);
            }
        }

        #endregion

        #region Regions

        private void ShowSelector(DeviceSelectorViewItem deviceSelectorViewType)
        {
            IDeviceSelectorViewItem view = _viewItemFactory.CreateDeviceSelectorViewItem(deviceSelectorViewType);
            if (view == null)
            {
                _log.WarnFormat("ShowSelector:: no view for {0}", deviceSelectorViewType);
                return;
            }
            // The selector gets the current _selectedDevice, which is why SelectDevice assigns the
            // field before calling this.
            view.InitializeView(_selectedDevice, this);
            DeviceSelectorRegion.Content = view;
        }

        private void SelectDevice(ISpeakerDeviceViewItem device, DeviceSelectorViewItem deviceSelectorViewType)
        {
            _selectedDevice = device;
            ShowSelector(deviceSelectorViewType);
        }

        /// <summary>
        /// Runs a region view's InitializeView; false when the view loaded another one meanwhile,
        /// which then stays shown.
        /// </summary>
        private bool Initialize(Action initialize)
        {
            // For example, with _viewsLoaded at 4, load is 5. If the view's InitializeView loads
            // another view, the counter reaches 6 and that view is shown. Then 5 differs from 6,
            // so the caller drops its own view and the nested one stays.
            int load = ++_viewsLoaded;
            initialize();
            return load == _viewsLoaded;
        }

        /// <summary>
        /// Shows a view in its region and empties the other regions (their views unload); any help
        /// card closes.
        /// </summary>
        private void ShowView(ContentControl region, object view)
        {
            // The help card region is not in this list; it is closed separately just below.
            // Emptying the registration region drops the registration master view, so the next
            // registration step gets a new one.
            foreach (ContentControl other in new[] { DeviceConfigRegion, FirmwareUpdateRegion, RegisterDeviceRegion })
            {
                if (other != region)
                {
                    other.Content = null;
                }
            }
            DeviceConfigHelpCloseAction();
            region.Content = view;
        }

        public void LoadDeviceConfigViewItem(DeviceConfigViewItem deviceConfigViewType, object stateData = null)
        {
            OnUiThread(() =>
            {
                IDeviceConfigViewItem view = _viewItemFactory.CreateDeviceConfigViewItem(deviceConfigViewType);
                if (view == null)
                {
                    _log.WarnFormat("LoadDeviceConfigViewItem:: no view for {0}", deviceConfigViewType);
                    return;
                }
                // If InitializeView loaded another view meanwhile, this one is never shown.
                if (!Initialize(() => view.InitializeView(_selectedDevice, this, stateData)))
                {
                    return;
                }
                ShowView(DeviceConfigRegion, view);
            });
        }

        public void LoadFirmwareUpdateViewItem(FirmwareUpdateViewItem firmwareUpdateViewType, object stateData = null)
        {
            OnUiThread(() =>
            {
                IFirmwareUpdateViewItem view = _viewItemFactory.CreateFirmwareUpdateViewItem(firmwareUpdateViewType);
                if (view == null)
                {
                    _log.WarnFormat("LoadFirmwareUpdateViewItem:: no view for {0}", firmwareUpdateViewType);
                    return;
                }
                // The lock is set before InitializeView, so the firmware view starts with
                // selection and scans disabled. It stays set, even when the view is dropped, until
                // SetFirmwareUpdating(false) is called, as EndFlow does.
                SetFirmwareUpdating(true);
                if (!Initialize(() => view.InitializeView(_selectedDevice, this, stateData)))
                {
                    return;
                }
                ShowView(FirmwareUpdateRegion, view);
            });
        }

        /// <summary>
        /// A registration step is handed to the registration master view, which is made when the
        /// registration begins and shows the steps.
        /// </summary>
        public void LoadRegisterDeviceViewItem(RegisterDeviceViewItem registerDeviceViewType, object stateData = null)
        {
            OnUiThread(() =>
            {
                IRegisterDeviceViewItem view = _viewItemFactory.CreateRegisterDeviceViewItem(registerDeviceViewType);
                if (view == null)
                {
                    _log.WarnFormat("LoadRegisterDeviceViewItem:: no view for {0}", registerDeviceViewType);
                    return;
                }
                if (!Initialize(() => view.InitializeView(_selectedDevice, this, stateData)))
                {
                    return;
                }
                // A request for the master view itself shows it directly. Any other step becomes
                // the master's stateData.
                if (registerDeviceViewType != RegisterDeviceViewItem.RegisterDevice_MasterView)
                {
                    // The master view already in the region is reused; otherwise a new one is
                    // made. Its InitializeView runs outside Initialize, so it does not change the
                    // view counter.
                    IRegisterDeviceViewItem masterView = RegisterDeviceRegion.Content as IRegisterDeviceViewItem ??
                                                         _viewItemFactory.CreateRegisterDeviceViewItem(RegisterDeviceViewItem.RegisterDevice_MasterView);
                    masterView.InitializeView(_selectedDevice, this, view);
                    view = masterView;
                }
                ShowView(RegisterDeviceRegion, view);
            });
        }

        public void LoadHelpCardViewItem(ConfigHelpCardViewItem helpCardViewType, object stateData = null)
        {
            OnUiThread(() =>
            {
                IHelpCardViewItem view = _viewItemFactory.CreateHelpCardViewItem(helpCardViewType);
                if (view == null)
                {
                    _log.WarnFormat("LoadHelpCardViewItem:: no view for {0}", helpCardViewType);
                    return;
                }
                // Help cards get no speaker and bypass Initialize, so they never cancel a region
                // view. ShowView closes them.
                view.InitializeView(this, stateData);
                HelpCardRegion.Content = view;
                HelpCardOverlay.Visibility = Visibility.Visible;
            });
        }

        public void DeviceConfigHelpCloseAction()
        {
            OnUiThread(() =>
            {
                HelpCardOverlay.Visibility = Visibility.Collapsed;
                HelpCardRegion.Content = null;
            });
        }

        /// <summary>
        /// Ends any flow: no speaker selected, the list in the selector, scanning as usual.
        /// </summary>
        public void DeviceConfigCloseAction()
        {
            // EndFlow finishes first, synchronously when called off the UI thread too, so the
            // no-speaker view loads with the selection cleared.
            EndFlow();
            LoadDeviceConfigViewItem(DeviceConfigViewItem.No_device_selected);
        }

        private void EndFlow()
        {
            OnUiThread(() =>
            {
                // The selection is cleared before ShowSelector below, so the list is shown with no
                // speaker selected.
                _selectedDevice = null;
                CurrentUPnPState = DeviceConfigViewItem.None;
                CurrentRegistrationState = RegisterDeviceViewItem.None;
                // Undoes any interval set by ChangeScanTimer.
                _scanTimer.Interval = TimeSpan.FromMilliseconds(ScanIntervalMs);
                // Clears the firmware lock and re-enables the selector.
                SetFirmwareUpdating(false);
                // Replays any held list changes and restarts the timer unless a firmware flow is
                // still on.
                SpeakerDevice_UpdateDetailsFinished();
                ShowSelector(DeviceSelectorViewItem.AP_WiFi_device_discovered);
            });
        }

        public void GetUsbDeviceIntoSelectorView()
        {
            OnUiThread(() =>
            {
                // With no USB speaker connected, nothing changes.
                ISpeakerDevice usbDevice = SpeakerInterface_USBFirmwareUpdate.CurrentUsbDevice;
                if (usbDevice == null)
                {
                    return;
                }
                ISpeakerDeviceViewItem device = _deviceList.GetDeviceByMACId(usbDevice.MacAddress);
                // A speaker not in the list is wrapped in a new view item that is selected without
                // being added to the list.
                if (device == null)
                {
                    var viewItem = new ucSpeakerDeviceViewItem();
                    viewItem.SetSpeakerDevice(usbDevice, this);
                    device = viewItem;
                }
                SelectDevice(device, DeviceSelectorViewItem.Selected_Speaker_Device);
            });
        }

        #endregion

        #region Speaker list

        public void AddNewDeviceClicked()
        {
            // Ignored during a firmware flow, as the selection is locked then.
            if (_firmwareUpdating)
            {
                return;
            }
            EndFlow();
            LoadDeviceConfigViewItem(DeviceConfigViewItem.AddNewDevice_GettingStarted);
        }

        /// <summary>Sets the speaker up again from its first step, the kind of speaker known.</summary>
        public void AddNewDeviceClickedFromHelp(SpeakerInfoPackage deviceType)
        {
            EndFlow();
            // Without a speaker kind, setup starts from getting started. With one, it starts at
            // plugging in, with the package as the view's state data.
            LoadDeviceConfigViewItem(deviceType == null ? DeviceConfigViewItem.AddNewDevice_GettingStarted : DeviceConfigViewItem.AddNewDevice_PlugInYourSpeaker, deviceType);
        }

        public void RescanNetworkClicked()
        {
            OnUiThread(() =>
            {
                if (_firmwareUpdating)
                {
                    return;
                }
                // Discovery restarts, and the scanning view stays until a speaker is found or the
                // timer next ticks.
                ClearKnownDevices();
                ShowSelector(DeviceSelectorViewItem.Scanning_for_WiFi_devices);
            });
        }

        /// <summary>
        /// Discovery starts anew, so every speaker still there is reported found again.
        /// </summary>
        public void ClearKnownDevices()
        {
            OnUiThread(() =>
            {
                _deviceList.ClearAllDevices();
                // A restart asked for while one is already running is ignored by AppModel.
                App.Instance.Model.RestartScanning();
            });
        }

        public void ChangeScanTimer(int newTime)
        {
            // The new interval holds until EndFlow restores ScanIntervalMs.
            OnUiThread(() => _scanTimer.Interval = TimeSpan.FromMilliseconds(newTime));
        }

        public void SpeakerDevice_SelectClicked(ISpeakerDeviceViewItem obj)
        {
            if (_firmwareUpdating)
            {
                return;
            }
            // The speaker is selected first, so views loaded by the speaker's chosen action
            // receive it.
            SelectDevice(obj, DeviceSelectorViewItem.Selected_Speaker_Device);
            // ChooseActionSelectClicked returns an action, which is run at once.
            obj.SpeakerDevice.ChooseActionSelectClicked()();
        }

        public void SpeakerDevice_UpdateFirmwareClicked(ISpeakerDeviceViewItem obj)
        {
            if (_firmwareUpdating)
            {
                return;
            }
            SelectDevice(obj, DeviceSelectorViewItem.Selected_Speaker_Device);
            obj.SpeakerDevice.ChooseActionFirmwareClicked()();
        }

        /// <summary>
        /// A speaker on its own access point is joined first; one already on the network goes
        /// straight to its settings.
        /// </summary>
        public void SpeakerDevice_AddSetupClicked(ISpeakerDeviceViewItem obj)
        {
            if (_firmwareUpdating)
            {
                return;
            }
            SelectDevice(obj, DeviceSelectorViewItem.Selected_Speaker_Device_for_Setup);
            // For example, a speaker on ApConnection or AdhocConnection gets the step to enter the
            // network info. One on a wired or wireless connection gets the setup info view.
            bool onOwnAccessPoint = obj.SpeakerDevice.ConnectionType == SpeakerConnectionType.ApConnection ||
                                    obj.SpeakerDevice.ConnectionType == SpeakerConnectionType.AdhocConnection;
            LoadDeviceConfigViewItem(onOwnAccessPoint ? DeviceConfigViewItem.AddNewDevice_EnterDeviceInfo : DeviceConfigViewItem.Add_Device_Setup_Info);
        }

        public void SpeakerDevice_RegisterDeviceClicked(ISpeakerDeviceViewItem obj)
        {
            if (_firmwareUpdating)
            {
                return;
            }
            SelectDevice(obj, DeviceSelectorViewItem.Selected_Speaker_Device);
            LoadRegisterDeviceViewItem(RegisterDeviceViewItem.RegisterDevice_Start);
        }

        /// <summary>While a speaker's details are edited the list and the WLAN scans hold still.</summary>
        public void SpeakerDevice_UpdateDetailsStarted()
        {
            lock (_heldListChanges)
            {
                // Set under the lock, so any discovery change checked after this point is queued.
                _updatingDetails = true;
            }
            // The timer work runs on the UI thread; this call itself may come from any thread.
            OnUiThread(UpdateScanTimer);
        }

        public void SpeakerDevice_UpdateDetailsFinished()
        {
            List<Action> held;
            lock (_heldListChanges)
            {
                _updatingDetails = false;
                // The queue is copied and cleared inside the lock, so changes arriving afterwards
                // apply directly. The copy replays on the UI thread in arrival order, before the
                // timer is re-evaluated.
                held = _heldListChanges.ToList();
                _heldListChanges.Clear();
            }
            OnUiThread(() =>
            {
                held.ForEach(change => change());
                UpdateScanTimer();
            });
        }

        /// <summary>A firmware flow locks the speaker selection and the scans.</summary>
        public void SetFirmwareUpdating(bool state)
        {
            OnUiThread(() =>
            {
                _firmwareUpdating = state;
                // Disabling the selector region blocks clicks on the whole speaker list.
                DeviceSelectorRegion.IsEnabled = !state;
                UpdateScanTimer();
            });
        }

        /// <summary>Keeps the names of the other speakers found, for NameExistsInCarousel.</summary>
        public void SetNameExistsList()
        {
            // The selected speaker is left out, so its own current name does not count as taken.
            // With no selection, every found speaker's name is kept.
            string selectedMac = _selectedDevice == null || _selectedDevice.SpeakerDevice == null ? null : _selectedDevice.SpeakerDevice.MacAddress;
            // The MAC comparison ignores case, and the Carousel may list a speaker twice (access
            // point and network); both entries are excluded. Speakers found after this call are
            // not included until it runs again.
            _nameExistsList = App.Instance.Model.Carousel.Speakers
                .Where(speaker => selectedMac == null || !string.Equals(speaker.MacAddress, selectedMac, StringComparison.OrdinalIgnoreCase))
                .Select(speaker => speaker.Name)
                .ToList();
        }

        public bool NameExistsInCarousel(string value)
        {
            // The comparison uses the current culture and ignores case, so "Kitchen" matches
            // "kitchen".
            return _nameExistsList.Any(name => string.Equals(name, value, StringComparison.CurrentCultureIgnoreCase));
        }

        public ISpeakerDeviceViewItem GetSelectedDevice()
        {
            return _selectedDevice;
        }

        public ISpeakerDeviceViewItem GetDeviceByMACId(string macId)
        {
            ISpeakerDeviceViewItem device = null;
            // Invoke is synchronous, so device is assigned before it is returned.
            OnUiThread(() => device = _deviceList.GetDeviceByMACId(macId));
            return device;
        }

        #endregion

        #region Messages and stored data

        public ErrorMessageButtons LoadErrorMessageBox(string title, string content, string rightButton, string middleButton = "", string leftButton = "")
        {
            if (Dispatcher.CheckAccess())
            {
                return ErrorMessage.ShowBox(this, title, content, rightButton, middleButton, leftButton);
            }
            // From another thread, the caller blocks until the user picks a button.
            return Dispatcher.Invoke(() => ErrorMessage.ShowBox(this, title, content, rightButton, middleButton, leftButton));
        }

        public void CloseErrorMessageBox()
        {
            OnUiThread(() =>
            {
                // Without a subscriber, nothing happens.
                EventHandler handler = CloseErrorBox;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            });
        }

        /// <summary>
        /// The views keep the object GetUpgradeDataDetails hands out and change it in place, so
        /// there is one, cleared rather than replaced.
        /// </summary>
        public void SetUpgradeDataDetails(string _macAddress, string _initialFirmware, string _finalFirmwareVersion, int _attempts, bool setToNull = false)
        {
            if (setToNull)
            {
                // With setToNull, the passed values are ignored: the strings become "", attempts 0
                // and CurrentDevice null.
                _macAddress = _initialFirmware = _finalFirmwareVersion = "";
                _attempts = 0;
                _upgradeData.CurrentDevice = null;
            }
            _upgradeData.macAddress = _macAddress;
            _upgradeData.initialFirmwareVersion = _initialFirmware;
            _upgradeData.finalFirmwareVersion = _finalFirmwareVersion;
            _upgradeData.attempts = _attempts;
        }

        public DdsDataFirmwareUpgradeStoredData GetUpgradeDataDetails()
        {
            // Always the same instance, which SetUpgradeDataDetails changes in place.
            return _upgradeData;
        }

        #endregion
    }
}
