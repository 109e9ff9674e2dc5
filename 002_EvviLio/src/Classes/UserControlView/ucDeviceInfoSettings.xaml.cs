/*
 * Hosts three sub-views (device info, settings and firmware) for one selected speaker and switches
 * between them through the view model's current tab. InitializeView must run before the control
 * loads: it stores the device and UI service, hands the same state controller to each sub-view,
 * and hooks the settings view's name-change callback. On load, the view model gets the firmware
 * state, the device name and the update count, then opens the tab chosen earlier through
 * SetCurrentView. Save either renames the speaker through the controller behind a sending screen,
 * or starts the firmware action, depending on which tab is checked.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using Logger.Core;

using EvviLio.Common;
using EvviLio.Common.Enums;
using EvviLio.Interfaces;
using EvviLio.Interfaces.Controller;
using EvviLio.Interfaces.View;
using EvviLio.Classes.Controller;
using EvviLio.Classes.ViewModel;
using EvviLio.Resources;
using EvviLio.ClassExtentions;

namespace EvviLio.Classes.UserControlView
{
    /// <summary>
    /// Interaction Logic - Device Info Settings Page
    /// </summary>
    public partial class ucDeviceInfoSettings : UserControl, IDeviceConfigViewItem
    {
        /// <summary>
        /// Starts as Info, and any value other than Settings or Firmware also opens the device info
        /// tab on load.
        /// </summary>
        private string currentView = Info;
        private readonly ILog _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private IUIService m_uiService;
        private ISpeakerDeviceViewItem m_pDevice;
        private DeviceController m_Controller = new DeviceController();
        vmAddDeviceSetup_SendingInfo sendingInfoViewModel;

        #region Construction
        public ucDeviceInfoSettings()
        {
            InitializeComponent();
        }

        public const string Info = "Info";
        public const string Settings = "Settings";
        public const string Firmware = "Firmware";

        public void SetCurrentView(string viewType)
        {
            currentView = viewType;
        }
        #endregion

        #region Event Handling
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // This uses m_pDevice and m_uiService, so InitializeView must already have set them.
            ViewModel.FirmwareIsAvailable(m_pDevice.SpeakerDevice.NewerFirmwareAvailable());
            ViewModel.CurrentDeviceName = m_pDevice.SpeakerDevice.Name;
            // The count for the device's full firmware version is stored as text for display.
            ViewModel.FirmwareNumber = m_pDevice.SpeakerDevice.InfoPackage().NumberOfFirmwareUpdates(m_pDevice.SpeakerDevice.FullFirmwareVersion).ToString();
            switch (currentView)
            {
                case Settings:
                    ViewModel.ChangeCurrentTab(CurrentView.DeviceSettings);
                    break;
                case Firmware:
                    ViewModel.ChangeCurrentTab(CurrentView.Firmware);
                    break;
                default:
                    ViewModel.ChangeCurrentTab(CurrentView.DeviceInfo);
                    break;
            }
            // btnSave_Click ends this update-details state before renaming and starts it again if
            // the rename is rejected.
            m_uiService.SpeakerDevice_UpdateDetailsStarted();
        }

        private void rdoDeviceInfo_Checked(object sender, RoutedEventArgs e)
        {
            // Each sub-view is null-checked before its radio button is read, so a view not yet
            // created is skipped; the last checked button wins.
            if (deviceInfo != null && Convert.ToBoolean(rdoDeviceInfo.IsChecked))
            {
                ViewModel.ChangeCurrentTab(CurrentView.DeviceInfo);
            }
            if (deviceSettings != null && Convert.ToBoolean(rdoDeviceSettings.IsChecked))
            {
                ViewModel.ChangeCurrentTab(CurrentView.DeviceSettings);
            }
            if (deviceFirmware != null && Convert.ToBoolean(rdoDeviceFirmware.IsChecked))
            {
                ViewModel.ChangeCurrentTab(CurrentView.Firmware);
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Both buttons are disabled before the close request, so no further click acts while
            // the view closes.
            ViewModel.CloseButtonEnabled = false;
            ViewModel.RightButtonEnabled = false;
            m_uiService.DeviceConfigCloseAction();
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // Renaming applies on both the info and settings tabs, and firmware is handled only
            // when neither is checked.
            if (ViewModel.DeviceSettingsChecked || ViewModel.DeviceInfoChecked)
            {
                _log.Info("btnSave_Click:: Performing renaming of a Speaker");
                // A name already in the carousel stops the save with an error box, and the
                // controller is never called.
                if (m_uiService.NameExistsInCarousel(ViewModel.InputDeviceName))
                {
                    m_uiService.LoadErrorMessageBox(MainResource.SET_027_01, MainResource.SET_033_01, MainResource.CTA_012, "", "");
                    return;
                }
                else
                {
                    // OnSetDeviceNameResult sets BeginTimer on this instance, so it must be
                    // assigned before SetDeviceName runs.
                    sendingInfoViewModel = new vmAddDeviceSetup_SendingInfo()
                    {
                        HeaderPath = MainResource.SET_019_02,
                        BodyPath = string.Empty,
                        ChangeNameOnly = true
                    };
                    m_uiService.LoadDeviceConfigViewItem(DeviceConfigViewItem.AddDeviceSetup_SendingInfo, sendingInfoViewModel);
                    m_uiService.SpeakerDevice_UpdateDetailsFinished();
                    string response = m_Controller.SetDeviceName(m_pDevice, ViewModel.InputDeviceName, OnSetDeviceNameResult);
                    // A non-empty response is treated as a failure message; an empty or whitespace
                    // response refreshes the input name from the settings view.
                    if (!string.IsNullOrWhiteSpace(response))
                    {
                        m_uiService.LoadErrorMessageBox(MainResource.EDT_010_01, response, MainResource.CTA_012, "", "");
                        mainGrid.IsEnabled = true;
                        m_uiService.SpeakerDevice_UpdateDetailsStarted();
                        return;
                    }
                    else
                    {
                        OnDetailsChanged();
                    }
                }
            }    
            else if(ViewModel.FirmwareChecked)
            {
                // The returned delegate is invoked at once.
                m_pDevice.SpeakerDevice.ChooseActionFirmwareClicked(DeviceConfigViewItem.DeviceInfoSettings_Firmware).Invoke();
            }
        }

        private void OnSetDeviceNameResult(string newName)
        {
            // Only the sending screen's timer is started; the new name passed back is not read
            // here.
            sendingInfoViewModel.BeginTimer = true;
        }
        #endregion
            
        #region IDeviceConfigViewItem Members
        public void OnDetailsChanged()
        {
            // This is also the settings view's name-change callback, so edits there flow into the
            // input field.
            ViewModel.InputDeviceName = deviceSettings.GetDeviceName();
        }

        public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService, object stateData)
        {
            m_pDevice = selectedDevice;
            m_uiService = uiService;

            // The cast throws if stateData is not an IControllerBase, and the same controller is
            // shared by all three sub-views.
            var stateDataController = (IControllerBase)stateData;

            deviceInfo.InitializeView(selectedDevice, uiService, stateDataController);
            deviceSettings.InitializeView(selectedDevice, uiService, stateDataController);
            deviceFirmware.InitializeView(selectedDevice, uiService, stateDataController);
            
            deviceSettings.OnDeviceNameChanged = OnDetailsChanged;
            m_uiService.SetNameExistsList();
        }
        #endregion
    }
}
