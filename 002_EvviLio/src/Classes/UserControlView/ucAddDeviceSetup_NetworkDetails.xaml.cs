using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RenviNix.Interfaces;
using EvviLio.Classes.Model;
using EvviLio.Classes.ViewModel;
using EvviLio.Common.Enums;
using EvviLio.CustomUIControls;
using EvviLio.Interfaces;
using Logger.Core;
using EvviLio.Interfaces.View;
using EvviLio.ClassExtentions;
using EvviLio.Resources;
using System.Windows.Threading;

namespace EvviLio.Classes.UserControlView
{
    /// <summary>
    /// Interaction logic for ucAddDeviceSetup_NetworkDetails.xaml
    /// </summary>
    public partial class ucAddDeviceSetup_NetworkDetails : UserControl
    {
        /// <summary>
        /// Instance of log object for logging information
        /// </summary>
        private readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// the service to interact with UI
        /// </summary>
        private IUIService m_uiService;

        /// <summary>
        /// The current <see cref="ISpeakerDeviceViewItem"/> that is being set up.
        /// </summary>
        private ISpeakerDeviceViewItem m_pDevice;

        private int grdNetworksSelectedIndex;

        private NetworkDetailsModel currentSelectedNetwork;

        private bool doScanning;

        private SlidingPanel currentExpandedPanel;

        private SlidingPanel nextPanelToExpand;

        private readonly vmAddDeviceSetup_NetworkDetails _viewModel;

        public Action<bool> SaveButtonState;

        /// <summary>
        /// A delegate to be called when the selected network is changed.
        /// </summary>
        internal event Action<NetworkDetailsModel> OnNetWorkDetailsChanged;

        private readonly object _synckLock = new object();

        /// <summary>
        /// Constructor
        /// </summary>
        public ucAddDeviceSetup_NetworkDetails()
        {
           
            InitializeComponent();

            sliderAvailableNetworksControls.OnAnimationComplete += slider_OnAnimationComplete;
            sliderAdvancedNetworkSettingsControls.OnAnimationComplete += slider_OnAnimationComplete;
            sliderOtherNetworkSettingsControls.OnAnimationComplete += slider_OnAnimationComplete;
            _viewModel = new vmAddDeviceSetup_NetworkDetails();
            DataContext = _viewModel;
        }

        /// <summary>
        /// Initializes the view with the device being set up and the UI service.
        /// </summary>
        public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService)
        {
            m_pDevice = selectedDevice;
            m_uiService = uiService;

            advancedNetworkSettingsControl.InitializeView(selectedDevice, uiService);
            advancedNetworkSettingsControl.OnOkClick = btnAdvanceSettingsOK_Click;
            advancedNetworkSettingsControl.OnCancelClick = btnAdvanceSettingsCancel_Click;
            grdNetworks.ItemsSource = _viewModel.GetNetworksView();
        }

        /// <summary>
        /// Function called when the usercontrol is included in the Main Window and displayed
        /// </summary>
        public void ShowView()
        {
            
            // All three panels start hidden, so only the one chosen by SetCurrentView becomes
            // visible.
            sliderAvailableNetworksControls.Visibility = Visibility.Hidden;
            sliderAdvancedNetworkSettingsControls.Visibility = Visibility.Hidden;
            sliderOtherNetworkSettingsControls.Visibility = Visibility.Hidden;
            SetCurrentView(sliderAvailableNetworksControls);
        }

        /// <summary>
        /// To Stop Scanning for new networks
        /// </summary>
        public void stopScanning()
        {
            doScanning = false;
        }

        /// <summary>
        /// Callback function that is sent the networks found in the scan
        /// </summary>
        /// <param name="scans">List of found (visible) networks</param>
        private void WirelessScansCallback(List<string> scans)
        {
            // Invoke is synchronous and runs on the control's dispatcher thread, where the grid's
            // bound collections and the controls are updated.
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                // The AddOtherNetwork step runs only while the searching image is visible. The
                // image is collapsed right after, so this happens once, on the first result.
                if (SearchingForDevices.Visibility == Visibility.Visible)
                {
                    _viewModel.AddOtherNetwork(_viewModel.CurrentFoundNetworks);
                }
                SearchingForDevices.Visibility = Visibility.Collapsed;

                lock (_synckLock)
                {

                    // Once the control is unloaded this returns before CallToScan. That ends the
                    // chain in which each scan result asks for the next scan.
                    if (!IsLoaded)
                    {
                        return;
                    }
                    int count = _viewModel.CurrentFoundNetworks.Count;

                    // A deferred query: each Except and Contains below builds the models from
                    // scans again. Matching therefore relies on NetworkDetailsModel equality, not
                    // on references.
                    var networks = scans.Select(networkName => NetworkDetailsModel.CreateNetwork(networkName));

                    List<NetworkDetailsModel> newModel = networks.Except(_viewModel.CurrentFoundNetworks).ToList();
                    // Drops found networks missing from this scan, but keeps anything in
                    // ManuallyAddedNetworks, so hidden or edited entries survive rescans.
                    _viewModel.CurrentFoundNetworks.RemoveChoice(item => !(networks.Contains(item) || _viewModel.ManuallyAddedNetworks.Contains(item)));
                    _viewModel.AddToNetworks(newModel);

                    // Compares only the total count. Five networks before, one lost and one
                    // gained, still gives five and is logged as no change.
                    if (count != _viewModel.CurrentFoundNetworks.Count)
                    {
                        var list = new List<string>();
                        list.AddRange(scans);
                        list.Insert(0, "AddDeviceSetup_NetworkDetails::WirelessScansCallback:: Change in networks found");
                        _log.InfoFormat("{0}", list.ToArray());
                    }
                    else
                    {
                        _log.InfoFormat("WirelessScansCallback:: No change in wireless scans - {0}", scans.Count);
                    }
                }
                CallToScan();
            }));
        }

        /// <summary>
        /// Called when the control is loaded; prepares the password and security type controls and starts scanning.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The password starts read-only and dimmed until a secured network is selected.
            _viewModel.PasswordOpacity = 0.5;
            txtPassword.IsReadOnly = true;
            btnHelpNetworkPassword.IsHitTestVisible = false;

            grdSecurityType.DisplayMemberPath = "DisplayName";
            grdSecurityType.ItemsSource = _viewModel.GetNetworkSecurityTypes();

            doScanning = true;
            // m_pDevice must already be set by InitializeView, or this throws.
            m_pDevice.SpeakerDevice.GetWirelessScans(WirelessScansCallback);

            ScrollingTextBoxUtil.SetAlwaysScrollToEnd(txtPassword, true);
            ScrollingTextBoxUtil.SetAlwaysScrollToEnd(txtOtherNetworkName, true);
        }

        /// <summary>
        /// Called when SlidingPanel has finished its animation.
        /// </summary>
        /// <param name="isExpanded">true : panel has opened</param>
        private void slider_OnAnimationComplete(bool isExpanded)
        {
            if (nextPanelToExpand == null)
            {
                return;
            }
            if (currentExpandedPanel != null)
            {
                currentExpandedPanel.Visibility = Visibility.Hidden;
            }
            nextPanelToExpand.Visibility = Visibility.Visible;
            currentExpandedPanel = nextPanelToExpand;
            // Cleared before IsExpanded is set below, because that expand animation raises this
            // handler again. Finding null then returns early instead of starting the swap a second
            // time.
            nextPanelToExpand = null;
            currentExpandedPanel.IsExpanded = true;
        }

        /// <summary>
        /// Called when the selection changes in the network datagrid
        /// </summary>
        private void grdNetworks_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            lock (_synckLock)
            {
                //OnNetwork selection changed is under SelecctionChanged evnet for concurrency management
                OnNetworksSelectionChanged();
            }
        }

        /// <summary>
        /// Called when the selection changes in the Other networks securityDataGrid
        /// </summary>
        private void grdSecurityType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            bool enabled = false;
            // The finally block sets the OK button on every path, so any early return leaves it
            // disabled. It is enabled only with a non-blank name, a chosen security type and at
            // most 32 characters; a 33-character name disables it.
            try
            {
                if (String.IsNullOrWhiteSpace(OtherNetworkText))
                {
                    return;
                }
                if (grdSecurityType.SelectedIndex < 0)
                {
                    return;
                }
                if (txtOtherNetworkName.Text.Length > 32)
                {
                    return;
                }
                enabled = true;
            }
            finally
            {
                btnOtherSettingsOK.IsEnabled = enabled;
            }
        }

        /// <summary>
        /// Opens the help card for selecting the home network.
        /// </summary>
        private void btnHelpSelectYourHomeNetwork_Click(object sender, RoutedEventArgs e)
        {
            m_uiService.LoadHelpCardViewItem(
                ConfigHelpCardViewItem.AddDeviceSetup_HelpCard,
                new[] { MainResource.SET_017_01, string.Format(MainResource.SET_017_02, m_pDevice.SpeakerDevice.MarketingName()) }
            );
        }

        /// <summary>
        /// Opens the help card for entering the password.
        /// </summary>
        private void btnHelpNetworkPassword_Click(object sender, RoutedEventArgs e)
        {
            m_uiService.LoadHelpCardViewItem(
                ConfigHelpCardViewItem.AddDeviceSetup_HelpCard,
                new[] { MainResource.SET_018_01, string.Format(MainResource.SET_018_02, m_pDevice.SpeakerDevice.MarketingName()) }
            );
        }
        #region Advanced Setting

        /// <summary>
        /// Called when the image button showing arrow is clicked in the datagrid of networks.
        /// </summary>
        private void imgArrow_OnImageClicked(object sender, RoutedEventArgs e)
        {
            _log.InfoFormat("imgArrow_OnImageClicked:: grdNetworksSelectedIndex {0}", grdNetworksSelectedIndex);
            lock (_synckLock)
            {

                if (grdNetworksSelectedIndex >= grdNetworks.Items.Count - 1)
                {
                    //Last item is always 'other'
                    txtOtherNetwork_Clicked(null, null);
                }
                else if (currentSelectedNetwork != null)
                {
                    if (SaveButtonState != null)
                    {
                        SaveButtonState(false);
                    }
                    advancedNetworkSettingsControl.CurrentSelectedNetwork = currentSelectedNetwork;
                    SetCurrentView(sliderAdvancedNetworkSettingsControls);
                }
            }
        }

        /// <summary>
        /// Called when the Cancel button is clicked on Advanced network settings.
        /// </summary>
        private void btnAdvanceSettingsCancel_Click(object sender, RoutedEventArgs e)
        {
            if (SaveButtonState != null)
            {
                SaveButtonState(true);
            }
            SetCurrentView(sliderAvailableNetworksControls);
        }

        /// <summary>
        /// Called when the Ok button is clicked on Advanced network settings.
        /// </summary>
        private void btnAdvanceSettingsOK_Click(object sender, RoutedEventArgs e)
        {
            lock (_synckLock)
            {

                if (SaveButtonState != null)
                {
                    SaveButtonState(true);
                }
                // Switches back to the network list and calls SaveButtonState(true) again.
                btnAdvanceSettingsCancel_Click(sender, e);
                var newNetwork = advancedNetworkSettingsControl.NewCreatedNetwork;

                //required for replace manually added network settings
                if (newNetwork.NetworkDisplayName != MainResource.SET_013_01)
                {
                    _viewModel.RemoveSameNetwork(newNetwork);
                }
                // Inserted at the point FindInsertPoint gives. It is also recorded as manually
                // added, so the next scan's removal step keeps it.
                _viewModel.CurrentFoundNetworks.Insert(_viewModel.FindInsertPoint(newNetwork.NetworkDisplayName, _viewModel.CurrentFoundNetworks), newNetwork);
                _viewModel.ManuallyAddedNetworks.Add(newNetwork);
                // Selecting the new item raises grdNetworks_SelectionChanged, which sets
                // currentSelectedNetwork before the change is raised below.
                grdNetworks.SelectedIndex = grdNetworks.Items.IndexOf(newNetwork);
                RaiseNetWorkDetailsChanged();
            }
        }
        #endregion

        #region other network
        /// <summary>
        /// Called when the row in the grid to enter 'other' network details is clicked.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void txtOtherNetwork_Clicked(object sender, MouseButtonEventArgs e)
        {
            // Every row's text carries this handler; only the last row is 'other'.
            if (sender != null && grdNetworks.Items.IndexOf(((FrameworkElement)sender).DataContext) < grdNetworks.Items.Count - 1)
            {
                return;
            }

            OtherNetworkText = string.Empty;

            // Clears the previous entry and re-runs the check, so the OK button starts disabled.
            grdSecurityType.SelectedIndex = -1;
            grdSecurityType_SelectionChanged(grdSecurityType, null);

            SetCurrentView(sliderOtherNetworkSettingsControls);
            // Scans pause while the other-network panel is open; cancel or OK turns them back on.
            stopScanning();
        }

        /// <summary>
        /// Called when the Cancel button is clicked in the other network settings.
        /// </summary>
        private void btnOtherSettingsCancel_Click(object sender, RoutedEventArgs e)
        {
            SetCurrentView(sliderAvailableNetworksControls);

            doScanning = true;
            CallToScan();
        }

        /// <summary>
        /// Called when the OK button is clicked in the Other network settings.
        /// </summary>
        private void btnOtherSettingsOK_Click(object sender, RoutedEventArgs e)
        {
            lock (_synckLock)
            {

                var selectedNetworkSecurityType = grdSecurityType.SelectedItem as NetworkSecurityTypeModel;

                string name = OtherNetworkText.Trim();
                var currentNetwork = new NetworkDetailsModel { NetworkDisplayName = name, NetworkFullName = name, OtherNetworkCreated = true };
                if (selectedNetworkSecurityType != null)
                {
                    // Cloned so the new network does not share the object listed in
                    // grdSecurityType.
                    currentNetwork.SecurityType = selectedNetworkSecurityType.Clone();
                    if (!string.IsNullOrWhiteSpace(currentNetwork.NetworkDisplayName))
                    {
                        // The full name is the display name followed by the security code in
                        // parentheses, with no space between them.
                        currentNetwork.NetworkFullName = currentNetwork.NetworkDisplayName
                            + string.Format("({0})", selectedNetworkSecurityType.Code);
                    }
                }
                // A non-empty placeholder is set only while IsValid is checked, so the check does
                // not see an empty password. It is cleared again before the network is stored.
                currentNetwork.Password = "Password";
                currentNetwork.IsStaticIP = false;
                if (!currentNetwork.IsValid)
                {
                    m_uiService.LoadErrorMessageBox(MainResource.EDT_010_01,
                        currentNetwork.GetErrorMessage(), MainResource.CTA_012
                            , "", "");
                    return;
                }
                currentNetwork.Password = string.Empty;
                // Returns to the network list and restarts scanning before the new entry is
                // inserted.
                btnOtherSettingsCancel_Click(sender, e);

                //required for replace manually added network settings
                if (currentNetwork.NetworkDisplayName != MainResource.SET_013_01)
                {
                    _viewModel.RemoveSameNetwork(currentNetwork);
                }
                _viewModel.CurrentFoundNetworks.Insert(_viewModel.FindInsertPoint(currentNetwork.NetworkDisplayName, _viewModel.CurrentFoundNetworks), currentNetwork);
                _viewModel.ManuallyAddedNetworks.Add(currentNetwork);
                grdNetworks.SelectedIndex = grdNetworks.Items.IndexOf(currentNetwork);
                doScanning = true;
                CallToScan();
                RaiseNetWorkDetailsChanged();
            }
        }

        /// <summary>
        /// Called when the other network name text box is changed
        /// </summary>
        private void txtOtherNetworkName_TextChanged(object sender, TextChangedEventArgs arg2)
        {
            // The binding uses UpdateSourceTrigger=Explicit. The text must be pushed into the view
            // model before the check below reads OtherNetworkText.
            txtOtherNetworkName.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            grdSecurityType_SelectionChanged(sender, null);
        }

        /// <summary>
        /// Called when the other password text box is changed
        /// </summary>
        private void txtPassword_PasswordChanged(object sender, TextChangedEventArgs e)
        {
            // Explicit binding: pushes the typed password into the view model before it is copied
            // into the selected network.
            txtPassword.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            RaiseNetWorkDetailsChanged();
        }
        #endregion

        #region Helpers
        private void RaiseNetWorkDetailsChanged()
        {
            // Copies the typed password into the selected model before listeners are notified.
            // Listeners may receive null when nothing is selected.
            if (currentSelectedNetwork != null)
            {
                currentSelectedNetwork.Password = NetworkPassword;
            }
            if (OnNetWorkDetailsChanged != null)
            {
                OnNetWorkDetailsChanged(currentSelectedNetwork);
            }
        }

        /// <summary>
        /// Collapses the currently expanded panel and expands the given one.
        /// </summary>
        /// <param name="panel"></param>
        private void SetCurrentView(SlidingPanel panel)
        {
            // Panel swap in two steps. If a panel is open it is collapsed first, and
            // slider_OnAnimationComplete shows the next one when that animation ends. If none is
            // open, the swap happens at once.
            nextPanelToExpand = panel;
            nextPanelToExpand.Visibility = Visibility.Visible;
            if (currentExpandedPanel != null && currentExpandedPanel.IsExpanded)
            {
                currentExpandedPanel.IsExpanded = false;
            }
            else
            {
                slider_OnAnimationComplete(true);
            }
        }

        private void OnNetworksSelectionChanged()
        {
            currentSelectedNetwork = grdNetworks.SelectedItem as NetworkDetailsModel;
            grdNetworksSelectedIndex = grdNetworks.SelectedIndex;
            passwordControls.Visibility = Visibility.Visible;
            if (currentSelectedNetwork != null)
            {
                // Password entry follows whether the selected network is secured.
                ChangeReadonly(currentSelectedNetwork.SecurityType.IsSecured);
            }
            RaiseNetWorkDetailsChanged();
        }

        private void CallToScan()
        {
            // A new scan is requested only while scanning is on and the device is connected or
            // is reached on its own access point or by cable. Otherwise the scan chain stops here.
            if (m_pDevice != null && m_pDevice.SpeakerDevice != null && doScanning &&
                    (m_pDevice.SpeakerDevice.IsConnected ||
                     m_pDevice.SpeakerDevice.ConnectionType == SpeakerConnectionType.ApConnection ||
                     m_pDevice.SpeakerDevice.ConnectionType == SpeakerConnectionType.WiredConnection))
            {
                m_pDevice.SpeakerDevice.GetWirelessScans(WirelessScansCallback);
            }
        }

        /// <summary>
        /// Enables or disables password entry depending on whether the network is secured.
        /// </summary>
        /// <param name="isSecure"></param>
        private void ChangeReadonly(bool isSecure)
        {
            txtPassword.IsReadOnly = !isSecure;
            txtPassword.Focusable = isSecure;
            btnHelpNetworkPassword.IsHitTestVisible = isSecure;
            _viewModel.PasswordOpacity = isSecure ? 1.0 : 0.5;
            if (txtPassword.IsFocused & isSecure)
            {
                Keyboard.ClearFocus();
            }
        }
        #endregion

        #region Properties
        
        public string OtherNetworkText
        {
            get
            {
                return _viewModel.Name;
            }
            set
            {
                _viewModel.Name = value;
            }
        }
        public string NetworkPassword
        {
            get
            {
                // Returns an empty string when the view model holds no password.
                return _viewModel.Password ?? string.Empty;
            }
            set
            {
                _viewModel.Password = value;
            }
        }
        #endregion
    }
}
