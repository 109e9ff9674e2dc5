/*
 * Keeps a panel of discovered speaker view items sorted and keyed by MAC address, and shows or
 * hides the add-new-device area according to how many listed devices are not yet set up.
 * onDeviceFound and onDeviceLost run their work on the UI thread through Dispatcher.Invoke under
 * _syncLock. Each one finds any existing item with GetControlByMACId, which ignores colons and
 * case. onDeviceFound then replaces that item and inserts the new one at the position
 * CompareInListSpViewItem picks, and onDeviceLost removes it. Every change ends with SetViewSize,
 * which recomputes visibility and divider lines. InitializeView must supply the UI service before
 * either button is clicked, since both click handlers call it.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using RenviNix.Interfaces;
using EvviLio.ClassExtentions;
using EvviLio.Classes.Controller;
using EvviLio.Common;
using EvviLio.CustomUIControls;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;
using EvviLio.Resources;
using Logger.Core;

namespace EvviLio.Classes.UserControlView
{
    /// <summary>
    /// Interaction logic for ucAPWiFiDeviceDiscovered.xaml
    /// </summary>
    public partial class ucAPWiFiDeviceDiscovered : UserControl, IAPWiFiDeviceDiscovered, IDeviceSelectorViewItem
    {

        private readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly object _syncLock = new object();
        /// <summary>
        /// Set only by InitializeView; the button handlers and MakeViewItem use it.
        /// </summary>
        private IUIService m_uiService;

        public ucAPWiFiDeviceDiscovered()
        {
            InitializeComponent();
        }


        #region Interface Override Methods

        public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService)
        {
            m_uiService = uiService;
        }



        #endregion

        #region Event Handlers

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

        }

        private void btnAddNewDevice_Click(object sender, RoutedEventArgs e)
        {
            // Throws NullReferenceException if InitializeView has not been called yet.
            m_uiService.AddNewDeviceClicked();
        }

        private void btnRescan_Click(object sender, RoutedEventArgs e)
        {
            m_uiService.RescanNetworkClicked();
        }

        #endregion

        public void onDeviceFound(ISpeakerDevice pDevice)
        {
            // USB devices that CheckIfCanDisplayUsb rejects are dropped before any UI work is
            // queued.
            if (pDevice.ConnectionType == SpeakerConnectionType.UsbConnection && !pDevice.CheckIfCanDisplayUsb()) { return; }


            // Dispatcher.Invoke is synchronous, so this method returns only after the panel has
            // been updated on the UI thread.
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                {
                    lock (_syncLock)
                    {
                        ucSpeakerDeviceViewItem slaveControl = GetControlByMACId(pDevice.MacAddress) as ucSpeakerDeviceViewItem;

                        _log.InfoFormat("onDeviceFound:: MacId {0} {1}", pDevice.MacAddress, slaveControl == null ? "speakerDevice==null" : slaveControl.Name);

                        // Reference equality: the same device object already shown needs no
                        // change, but a different object with the same MAC replaces the old item.
                        if (slaveControl != null && slaveControl.SpeakerDevice == pDevice)
                        {
                            return;
                        }

                        if (slaveControl != null)
                        {
                            pnlDiscoveredDevicesList.Children.Remove(slaveControl);
                        }


                        slaveControl = MakeViewItem(pDevice);

                        int targetPosition = 0;

                        // Linear scan for the first existing item that should follow the new one;
                        // if there is none, targetPosition ends at Count and the item is appended.
                        for (int i = 0; i < pnlDiscoveredDevicesList.Children.Count; i++)
                        {
                            if (CompareInListSpViewItem(i, slaveControl))
                            {
                                //break out when greater so we can stick it before the next one (or at end is it was last'
                                break;
                            }


                            //add it after so increment
                            targetPosition += 1;
                        }

                        pnlDiscoveredDevicesList.Children.Insert(targetPosition, slaveControl);
                        SetViewSize();
                    }
                }));

        }

        private ucSpeakerDeviceViewItem MakeViewItem(ISpeakerDevice pDevice)
        {
            _log.Info("MakeViewItem:: Creating ucSpeakerDeviceViewItem");
            var slaveControl = new ucSpeakerDeviceViewItem();
            slaveControl.SetSpeakerDevice(pDevice, m_uiService);

            if (slaveControl.SpeakerDevice.ConnectionType == SpeakerConnectionType.UsbConnection)
            {
                slaveControl.imgSpeakerImage.Opacity = 0.5;
                slaveControl.txtDeviceName.Text = string.Format(MainResource.CAR_003_02, pDevice.Name);
            }

            return slaveControl;
        }

        /// <summary>
        /// Returns true when the item at position i belongs after viewItem: a higher ListIndex, or
        /// an equal ListIndex with a name that sorts after the new name under string.Compare's
        /// culture-sensitive ordering. Example: the list holds (1,"A"), (1,"C"), (2,"B") and the
        /// new item is (1,"B"). At i=0 "A" sorts before "B", so false. At i=1 "C" sorts after "B",
        /// so true and the item is inserted at 1.
        /// </summary>
        private bool CompareInListSpViewItem(int i, ucSpeakerDeviceViewItem viewItem)
        {
            var InListItem = pnlDiscoveredDevicesList.Children[i] as ucSpeakerDeviceViewItem;
            // A child that is not a ucSpeakerDeviceViewItem counts as "not after", so new items go
            // past it.
            if (InListItem == null) { _log.Error("CompareInListSpViewItem:: InListItem Is Null"); return false; }

            if (InListItem.ListIndex >= viewItem.ListIndex)
            {
                //check if alike and search name is < name compare it i.e stick Z after A
                if (InListItem.ListIndex == viewItem.ListIndex && string.Compare(InListItem.SpeakerDevice.Name, viewItem.SpeakerDevice.Name) <= 0)
                {
                    return false;
                }

                return true;
            }

            return false;
        }

        public void onDeviceLost(ISpeakerDevice pDevice)
        {
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                {
                    lock (_syncLock)
                    {
                        _log.InfoFormat("onDeviceLost:: MacId {0}", pDevice.MacAddress);
                        ucSpeakerDeviceViewItem slaveControl = GetControlByMACId(pDevice.MacAddress) as ucSpeakerDeviceViewItem;
                        if (slaveControl != null)
                        {
                            //If the device we want to remove was created after the one we found, return
                            if (slaveControl.SpeakerDevice.CreatedDateTime > pDevice.CreatedDateTime)
                            {
                                return;
                            }

                            pnlDiscoveredDevicesList.Children.Remove(slaveControl);
                            SetViewSize();
                        }
                    }
                }));
        }

        /// <summary>
        /// Takes the lock but, unlike the device callbacks, does not go through the Dispatcher.
        /// </summary>
        public void ClearAllDevices()
        {
            lock (_syncLock)
            {
                _log.Info("ClearAllDevices");
                pnlDiscoveredDevicesList.Children.Clear();
                SetViewSize();
            }
        }

        /// <summary>Get the ISpeakerDeviceViewItem by MAC ID</summary>
        /// <param name="macId">Mac ADDRESS</param>
        /// <returns>Device view item</returns>
        public ISpeakerDeviceViewItem GetDeviceByMACId(string macId)
        {
            lock (_syncLock)
            {
                return GetControlByMACId(macId);
            }
        }

        /// <summary>
        /// Counts listed devices whose IsAlreadySetup is false. The add-new-device grid and stack
        /// are shown only when that count is zero, or always when
        /// ConfigController.AlwaysShowAddDevice is set. Example: three items, two already set up
        /// and one not, give cnt=1, so the area is collapsed unless the config flag is on.
        /// </summary>
        private void SetViewSize()
        {
            int cnt = 0;

            foreach (ISpeakerDeviceViewItem control in pnlDiscoveredDevicesList.Children)
            {
                if(control == null)
                {
                    continue;
                }

                // Every line is turned on first, so only the rule below decides which item hides
                // its line.
                control.ShowHideLine(true); 
                
                //check we do not already have this device setup, if not then add to list
                if(control.SpeakerDevice != null && !control.SpeakerDevice.IsAlreadySetup)
                {
                    cnt++;    
                }
            }

            gridAddNewDevice.Visibility =  cnt>0 ? Visibility.Collapsed : Visibility.Visible;
            stackAddNewDevice.Visibility = cnt > 0 ? Visibility.Collapsed : Visibility.Visible;

            //Always show add device regardless of available speakers
            if (ConfigController.AlwaysShowAddDevice)
            {
                gridAddNewDevice.Visibility = Visibility.Visible;
                stackAddNewDevice.Visibility = Visibility.Visible;
            }


            // With the add area hidden, the first list item's line is switched off.
            if(gridAddNewDevice.Visibility != Visibility.Visible && pnlDiscoveredDevicesList.Children.Count > 0 )
            {
                ISpeakerDeviceViewItem item = pnlDiscoveredDevicesList.Children[0] as ISpeakerDeviceViewItem;
                if(item != null)
                {
                    item.ShowHideLine(false); 
                }
            }

            if (pnlDiscoveredDevicesList.Children.Count > 0)
            {
                gridAddNewDevice.Height = 233;
                return;
            }

            gridAddNewDevice.Height = 233;
        }


        /// <summary>
        /// For example "AA:BB:CC" becomes "AABBCC"; macId must not be null, or Replace throws.
        /// </summary>
        private string StripColons(string macId)
        {
            return macId.Replace(":", "");
        }

        private ISpeakerDeviceViewItem GetControlByMACId(string macId)
        {
            var stripped = StripColons(macId);

            _log.InfoFormat("GetControlByMACId:: Searching {0} entries", pnlDiscoveredDevicesList.Children.Count);

            // The foreach casts every child to ISpeakerDeviceViewItem; the null and SpeakerDevice
            // checks skip entries that cannot be compared.
            foreach (ISpeakerDeviceViewItem control in pnlDiscoveredDevicesList.Children)
            {
                if(control == null)
                {
                    continue;
                }

                var valControl = control;
                if (valControl != null && valControl.SpeakerDevice != null)
                {
                    if (string.Equals(StripColons(valControl.SpeakerDevice.MacAddress), stripped, StringComparison.InvariantCultureIgnoreCase))
                    {
                        _log.InfoFormat("GetControlByMACId:: MacId {0} - found {1}", macId, valControl.SpeakerDevice.Name);
                        return valControl;
                    }
                }
            }

            _log.InfoFormat("GetControlByMACId:: MacId {0} - returned null", macId);
            return null;
        }




    }//end class
}//end namespace
