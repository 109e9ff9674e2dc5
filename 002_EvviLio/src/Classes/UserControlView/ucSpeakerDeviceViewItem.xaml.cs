/*
 * Displays one speaker in a device list, together with a status element that tells the user what
 * the speaker needs next. SetSpeakerDevice binds the speaker and the UI service; the UI service
 * must be set before any button is clicked. SetStatusButton chooses at most one status overlay
 * from the connection type, recovery, setup, firmware and registration state. It runs again when
 * the control loads, when the user dismisses a bubble, and when the device, the shared
 * DDS_Registration instance or SpeakerInfoManager report changes. Clicks are forwarded to the UI
 * service with this item as the argument.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RenviNix.Classes;
using EvviLio.ClassExtentions;
using EvviLio.Common.Enums;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;
using EvviLio.Resources;
using Rallerix.SupportReg;
using log4net;
using RenviNix.Interfaces;

namespace EvviLio.Classes.UserControlView
{
    public partial class ucSpeakerDeviceViewItem : UserControl, ISpeakerDeviceViewItem
    {
        private IUIService m_uiService;
        /// <summary>
        /// Holds the action run when the speaker image is clicked; SetStatusButton switches it
        /// between selecting the device and starting setup.
        /// </summary>
        private event Action<object, RoutedEventArgs> OnImageClick;
        private ISpeakerDevice _SpeakerDevice;

        /// <summary>
        /// Gives a rank from the device state, checked in this order: no device or a required
        /// update gives 1, not yet set up gives 2, newer firmware gives 3, and anything else gives
        /// 5. For example, a device that is set up and has newer firmware, but no required update,
        /// gets 3.
        /// </summary>
        public int ListIndex
        {
            get
            {
                if (SpeakerDevice == null)
                {
                    return 1;
                }

                if (SpeakerDevice.MustUpdate())
                {
                    return 1;
                }

                if (!SpeakerDevice.IsAlreadySetup)
                {
                    return 2;
                }

                if (SpeakerDevice.NewerFirmwareAvailable())
                {
                    return 3;
                }

                return 5;
            }
        }

        public ISpeakerDevice SpeakerDevice {
            get { return _SpeakerDevice; }
            set { _SpeakerDevice = value; }
        }

        public ucSpeakerDeviceViewItem()
        {
            InitializeComponent();
            Loaded += ucSpeakerDeviceViewItem_Loaded;
            Unloaded += ucSpeakerDeviceViewItem_Unloaded;
        }

        private void ucSpeakerDeviceViewItem_Loaded(object sender, RoutedEventArgs e)
        {
            // The handlers are removed before they are added, so a control that is loaded again
            // after being unloaded ends up with exactly one subscription to each shared source.
            DDS_Registration.Instance.PropertyChanged -= SpeakerDevice_PropertyChanged;
            SpeakerInformationManager.SpeakerInfoManager.SpeakerInfoPackageAvailable -= SpeakerInfoPackageAvailable;
            DDS_Registration.Instance.PropertyChanged += SpeakerDevice_PropertyChanged;
            SpeakerInformationManager.SpeakerInfoManager.SpeakerInfoPackageAvailable += SpeakerInfoPackageAvailable;
            SetStatusButton();
        }

        private void ucSpeakerDeviceViewItem_Unloaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing from the long-lived shared instances stops them from calling into a
            // control that is no longer shown.
            DDS_Registration.Instance.PropertyChanged -= SpeakerDevice_PropertyChanged;
            SpeakerInformationManager.SpeakerInfoManager.SpeakerInfoPackageAvailable -= SpeakerInfoPackageAvailable;
        }

        public void SetSpeakerDevice(ISpeakerDevice pDevice, IUIService uiService)
        {
            // The handler is detached from the previous device so that its changes no longer
            // refresh this item.
            if (SpeakerDevice != null)
            {
                SpeakerDevice.PropertyChanged -= SpeakerDevice_PropertyChanged;
            }

            SpeakerDevice = pDevice;
            m_uiService = uiService;

            // Both Off and WifiFirmwareUpdate count as "off": the name goes through CAR_003_02
            // with the marketing name, and the image is drawn at half opacity.
            var off = SpeakerDevice.ConnectionType == SpeakerConnectionType.Off ||
                      SpeakerDevice.ConnectionType == SpeakerConnectionType.WifiFirmwareUpdate;

            txtDeviceName.Text = off ? string.Format(MainResource.CAR_003_02, pDevice.MarketingName()) : SpeakerDevice.ShowDeviceName();
            SpeakerDevice.PropertyChanged += SpeakerDevice_PropertyChanged;
            SetStatusButton();
            imgSpeakerImage.Source = SpeakerDevice.Image("");
            imgSpeakerImage.Opacity = off ? 0.5 : 1.0;
            // The setup text depends on IsZD2B and is set here, but SetStatusButton decides
            // whether it is visible.
            txtDeviceSetup.Text = SpeakerDevice.IsZD2B() ? MainResource.CAR_004_03 : MainResource.CAR_004_02;
        }

        public void SetStatusButton()
        {
            // Every status element is collapsed and the image click is reset to "select" first, so
            // each call starts from the same state whatever was shown before.
            btnAddSetup.Visibility = Visibility.Collapsed;
            grdUpdateFirmware.Visibility = Visibility.Collapsed;
            grdRegisterDevice.Visibility = Visibility.Collapsed;
            grdDFU.Visibility = Visibility.Collapsed;
            grdInProgress.Visibility = Visibility.Collapsed;
            grdRecoveryNeeded.Visibility = Visibility.Collapsed;
            txtDeviceSetup.Visibility = Visibility.Collapsed;
            OnImageClick = btnSelectDevice_Click;

            if (SpeakerDevice == null)
            {
                return;
            }

            // Off-mode devices show only the progress grid while a firmware update runs, and the
            // DFU grid otherwise.
            if (SpeakerDevice.ConnectionType == SpeakerConnectionType.Off || SpeakerDevice.ConnectionType == SpeakerConnectionType.WifiFirmwareUpdate)
            {
                btnCloseFirmware.Visibility = Visibility.Hidden;
                if (SpeakerDevice.FirmwareUpdateIsInProgress)
                {
                    grdInProgress.Visibility = Visibility.Visible;
                }
                else
                {
                    grdDFU.Visibility = Visibility.Visible;
                }
            }
            else 
            {
                // A device that needs recovery shows only the recovery grid and none of the setup,
                // firmware or registration checks.
                if (SpeakerDevice.RecoveryNeeded)
                {
                    grdRecoveryNeeded.Visibility = Visibility.Visible;
                }
                else
                {
                    if (SpeakerDevice.MustUpdate())
                    {
                        btnCloseFirmware.Visibility = Visibility.Hidden;
                    }

                    // A device that is not set up shows the firmware grid if an update is
                    // required; otherwise it shows the add-setup button and the image click starts
                    // setup.
                    if (!SpeakerDevice.IsAlreadySetup)
                    {
                        if (SpeakerDevice.MustUpdate())
                        {
                            grdUpdateFirmware.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            btnAddSetup.Visibility = Visibility.Visible;
                            OnImageClick = btnAddSetup_Click;
                        }
                    }
                    else
                    {
                        // For a device that is set up, an available newer firmware takes
                        // precedence over the registration bubble unless the user has chosen to
                        // ignore it.
                        if (SpeakerDevice.NewerFirmwareAvailable() && !SpeakerDevice.IsFirmwareBubbleIgnored())
                        {
                            grdUpdateFirmware.Visibility = Visibility.Visible;
                            txtDeviceSetup.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            // The setup text is shown on every path below; the register grid is
                            // added only when the bubble applies and IsDeviceRegistered is false.
                            if (ShowRegistrationBubble(SpeakerDevice))
                            {
                                if (CheckIfDeviceRegistered())
                                {
                                    txtDeviceSetup.Visibility = Visibility.Visible;
                                }
                                else
                                {
                                    grdRegisterDevice.Visibility = Visibility.Visible;
                                    txtDeviceSetup.Visibility = Visibility.Visible;
                                }
                            }
                            else
                            {
                                txtDeviceSetup.Visibility = Visibility.Visible;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// When the device reports itself as registered, its registration-ignored flag is cleared
        /// as a side effect before true is returned.
        /// </summary>
        private bool CheckIfDeviceRegistered()
        {
            if (SpeakerDevice.IsDeviceRegistered())
            {
                SpeakerDevice.SetRegisteredBubbleIgnoredState(false);
                return true;
            }

            return false;
        }

        /// <summary>
        /// The MAC address comes from the parameter, while the ignored flag is always read from
        /// SpeakerDevice; the only caller passes SpeakerDevice for both.
        /// </summary>
        private bool ShowRegistrationBubble(ISpeakerDevice device)
        {
            bool showBubble;

            // With no customer loaded, found is false, so the bubble shows unless the user has
            // ignored it.
            bool found = DDS_Registration.Instance.Customer != null &&
                         DDS_Registration.Instance.Customer.IsDeviceRegistered(device.MacAddress);

            bool ignoredBefore = SpeakerDevice.IsRegisteredBubbleIgnored();

            showBubble = !found && !ignoredBefore;

            return showBubble;
        }

        public void ShowHideLine(bool show)
        {
            image1.Visibility = show ? Visibility.Visible : Visibility.Hidden;
        }

        private void imgSpeakerImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (OnImageClick != null)
            {
                OnImageClick(sender, e);
            }
        }

        private void btnCloseRegistration_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The right button clears the registration-ignored flag and the left button sets it;
            // both then recompute the status. Any other result changes nothing.
            ErrorMessageButtons selectedButton = m_uiService.LoadErrorMessageBox(
                MainResource.CAR_008_01,
                MainResource.CAR_008_02,
                MainResource.CTA_011,
                MainResource.CTA_004,
                MainResource.CTA_032);

            switch (selectedButton)
            {
                case ErrorMessageButtons.RightButton:
                    SpeakerDevice.SetRegisteredBubbleIgnoredState(false);
                    grdRegisterDevice.Visibility = Visibility.Collapsed;
                    SetStatusButton();
                    break;

                case ErrorMessageButtons.LeftButton:
                    SpeakerDevice.SetRegisteredBubbleIgnoredState(true);
                    grdRegisterDevice.Visibility = Visibility.Collapsed;
                    SetStatusButton();
                    break;
            }
        }

        private void btnCloseFirmware_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Same choice as for registration, but applied to the firmware-ignored flag; an
            // ignored flag stops the firmware grid from showing for a device that is set up.
            ErrorMessageButtons selectedButton = m_uiService.LoadErrorMessageBox(
                MainResource.CAR_008_01,
                MainResource.CAR_008_02,
                MainResource.CTA_011,
                MainResource.CTA_004,
                MainResource.CTA_032);

            switch (selectedButton)
            {
                case ErrorMessageButtons.RightButton:
                    SpeakerDevice.SetFirmwareBubbleIgnoredState(false);
                    grdUpdateFirmware.Visibility = Visibility.Collapsed;
                    SetStatusButton();
                    break;

                case ErrorMessageButtons.LeftButton:
                    SpeakerDevice.SetFirmwareBubbleIgnoredState(true);
                    grdUpdateFirmware.Visibility = Visibility.Collapsed;
                    SetStatusButton();
                    break;
            }
        }

        private void btnAddSetup_Click(object sender, RoutedEventArgs e)
        {
            m_uiService.SpeakerDevice_AddSetupClicked(this);
        }

        private void btnUpdateFirmware_Click(object sender, RoutedEventArgs e)
        {
            m_uiService.SpeakerDevice_UpdateFirmwareClicked(this);
        }

        private void btnRegisterDevice_Click(object sender, RoutedEventArgs e)
        {
            m_uiService.SpeakerDevice_RegisterDeviceClicked(this);
        }

        /// <summary>
        /// The recovery button sends the same firmware-update request as the update button.
        /// </summary>
        private void btnRecoveryNeeded_Click(object sender, RoutedEventArgs e)
        {
            m_uiService.SpeakerDevice_UpdateFirmwareClicked(this);
        }

        private void btnSelectDevice_Click(object sender, RoutedEventArgs e)
        {
            m_uiService.SpeakerDevice_SelectClicked(this);
        }

        /// <summary>
        /// This single handler serves both the device and DDS_Registration.Instance, so property
        /// names from either source are matched in one switch.
        /// </summary>
        private void SpeakerDevice_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "NewFirmwareURL":
                case "Customer":
                case "IsRegistered":
                case "Speakers":
                    this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                        new Action(SetStatusButton));
                    break;

                case "Name":
                    this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                        (Action)(() =>
                        {
                            // Unlike the first display, this writes the raw Name rather than
                            // ShowDeviceName or the off-mode format.
                            txtDeviceName.Text = SpeakerDevice.Name;
                            SetStatusButton();
                        }));
                    break;

                case "PackageShift":
                    // Raised once the speaker's package is known, so its picture can be shown.
                    this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                        (Action)(() =>
                        {
                            imgSpeakerImage.Source = SpeakerDevice.Image("");
                        }));
                    break;
            }
        }

        /// <summary>
        /// The event arguments are not inspected, so the arrival of any package makes this item
        /// re-evaluate its status on the UI thread.
        /// </summary>
        private void SpeakerInfoPackageAvailable(object sender, SpeakerInformationManager.SpeakerInfoPackageAvailableEventArgs e)
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                (Action)(SetStatusButton));
        }
    }
}
