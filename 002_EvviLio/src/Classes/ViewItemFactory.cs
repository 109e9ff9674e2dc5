/*
 * Turns enum values into the user-control views for device selection, device configuration,
 * registration, firmware update and help cards. There is one method per view family, and each
 * returns the interface that family's views implement. Each method switches on its enum and
 * constructs a new control per call, so two requests for the same value give two separate
 * controls. The discovered-devices list is the exception: it is built once with the factory and
 * handed out every time. Any enum value without a case yields null, so callers must be ready for a
 * null view.
 */
using EvviLio.Common.Enums;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;
using EvviLio.Classes.UserControlView;
using EvviLio.Classes.MasterViews;
using EvviLio.Classes.UserControlView.FirmwareFlow;

namespace EvviLio.Classes
{
    /// <summary>
    /// Its only state is the shared device list, so the factory instance decides which list control
    /// its callers see; a second factory would own a separate list.
    /// </summary>
    public class ViewItemFactory : IViewItemFactory
    {

        /// <summary>
        /// Created when the factory is constructed, not on first request, and returned for every
        /// AP_WiFi_device_discovered request. Whatever that control holds therefore stays in place
        /// between requests.
        /// </summary>
        private ucAPWiFiDeviceDiscovered devicesList = new ucAPWiFiDeviceDiscovered();

        public IDeviceSelectorViewItem CreateDeviceSelectorViewItem(DeviceSelectorViewItem DeviceSelectorView)
        {
            switch (DeviceSelectorView)
            {
                case DeviceSelectorViewItem.AP_WiFi_device_discovered:
                    // Hands back the field rather than a new control, so repeated requests get the
                    // very same instance each time.
                    return devicesList;
                case DeviceSelectorViewItem.Scanning_for_WiFi_devices:
                    return new ucScanningforWiFidevices();
                case DeviceSelectorViewItem.Selected_Speaker_Device:
                    return new ucSelectedSpeakerDevice();
                // Same control type as the previous case. The object initializer sets
                // IsSelectedForSetup to true only after the constructor has run, so anything the
                // constructor does sees the property before this assignment.
                case DeviceSelectorViewItem.Selected_Speaker_Device_for_Setup:
                    return new ucSelectedSpeakerDevice() { IsSelectedForSetup = true };
                // Unhandled values return null rather than throwing, so an enum member without a
                // case here yields no view.
                default:
                    return null;
            }
        }

        /// <summary>
        /// Each handled value maps to its own control type, except the three DeviceInfoSettings
        /// values. These share ucDeviceInfoSettings and differ only in which view the control is
        /// told to show.
        /// </summary>
        public IDeviceConfigViewItem CreateDeviceConfigViewItem(DeviceConfigViewItem DeviceConfigView)
        {
            switch (DeviceConfigView)
            {
                // This value gets its own control rather than null, so null from this method means
                // only an unmatched value.
                case DeviceConfigViewItem.No_device_selected:
                    return new ucNoDeviceSelected();
                case DeviceConfigViewItem.AddDeviceSetup_OutdatedFirmwareDetails:
                    return new ucAddDeviceSetup_OutdatedFirmwareDetails();
                case DeviceConfigViewItem.Add_Device_Setup_Info:
                    return new ucAddDeviceSetupInfo();
                case DeviceConfigViewItem.AddDeviceSetup_SendingInfo:
                    return new ucAddDeviceSetup_SendingInfo();
                case DeviceConfigViewItem.AddDeviceSetup_Congratulations:
                    return new ucAddDeviceSetup_Congratulations();
                case DeviceConfigViewItem.AddDeviceSetup_NoWifi:
                    return new ucAddDeviceSetup_NoWifi();
                case DeviceConfigViewItem.AddDeviceSetup_UsingAirPlay:
                    return new ucAddDeviceSetup_UsingAirPlay();
                case DeviceConfigViewItem.AddNewDevice_30PinSolidRed:
                    return new ucAddNewDevice_30PinSolidRed();
                case DeviceConfigViewItem.AddNewDevice_30PinResetAndReturn:
                    return new ucAddNewDevice_30PinResetAndReturn();
                case DeviceConfigViewItem.AddNewDevice_EnterDeviceInfo:
                    return new ucAddNewDevice_EnterDeviceInfo();
                case DeviceConfigViewItem.AddNewDevice_GettingStarted:
                    return new ucAddNewDevice_GettingStarted();
                case DeviceConfigViewItem.AddNewDevice_PlugInYourSpeaker:
                    return new ucAddNewDevice_PlugInYourSpeaker();
                case DeviceConfigViewItem.AddNewDevice_RemoveEthernetCable:
                    return new ucAddNewDevice_RemoveEthernetCable();
                case DeviceConfigViewItem.AddNewDevice_TheDeviceLEDShouldBrieflyPulse:
                    return new ucAddNewDevice_TheDeviceLEDShouldBrieflyPulse();
                case DeviceConfigViewItem.AddNewDevice_WhatColourIsTheLED:
                    return new ucAddNewDevice_WhatColourIsTheLED();
                case DeviceConfigViewItem.AddNewDevice_WhichSpeakerAreYouTryingToSetup:
                    return new ucAddNewDevice_WhichSpeakerAreYouTryingToSetup();
                case DeviceConfigViewItem.AddNewDevice_ThereAreNoListeningPortPluginDevices:
                    return new ucAddNewDevice_ThereAreNoListeningPortPluginDevices();
                case DeviceConfigViewItem.AddNewDevice_JoiningTheSpeakerToYourHomeNetwork:
                    return new ucAddNewDevice_JoiningTheSpeakerToYourHomeNetwork();
                // Unlike the next two cases, SetCurrentView is not called, so the control starts
                // on whatever view its own constructor chooses.
                case DeviceConfigViewItem.DeviceInfoSettings:
                    return new ucDeviceInfoSettings();
                case DeviceConfigViewItem.DeviceInfoSettings_Firmware:
                    // SetCurrentView runs after construction and before return, so the caller
                    // receives the control already switched to the "Firmware" view. The string is
                    // passed through unchecked here and must be one ucDeviceInfoSettings
                    // recognises.
                    ucDeviceInfoSettings firmwareView = new ucDeviceInfoSettings();
                    firmwareView.SetCurrentView("Firmware");
                    return firmwareView;
                case DeviceConfigViewItem.DeviceInfoSettings_Settings:
                    // Same pattern with "Settings"; each case declares its own local because each
                    // builds its own instance.
                    ucDeviceInfoSettings settingsView = new ucDeviceInfoSettings();
                    settingsView.SetCurrentView("Settings");
                    return settingsView;
                // Values outside the listed cases, including ones added to the enum later, fall
                // through to null.
                default:
                    return null;
            }
        }

        /// <summary>
        /// Registration views, one new control per value. RegisterDevice_MasterView is the one
        /// value whose control name does not mirror the enum name: it returns ucRegistrationFlow.
        /// </summary>
        public IRegisterDeviceViewItem CreateRegisterDeviceViewItem(RegisterDeviceViewItem RegisterDeviceView)
        {
            switch (RegisterDeviceView)
            {
                case RegisterDeviceViewItem.RegisterDevice_MasterView:
                    return new ucRegistrationFlow();
                case RegisterDeviceViewItem.RegisterDevice_Choice:
                    return new ucRegisterDevice_Choice();
                case RegisterDeviceViewItem.RegisterDevice_Start:
                    return new ucRegisterDevice_Start();
                case RegisterDeviceViewItem.RegisterDevice_EnterUserDetails:
                    return new ucRegisterDevice_EnterUserDetails();
                case RegisterDeviceViewItem.RegisterDevice_Device:
                    return new ucRegisterDevice_Device();
                case RegisterDeviceViewItem.RegisterDevice_DeviceAlreadyRegistered:
                    return new ucRegisterDevice_DeviceAlreadyRegistered();
                case RegisterDeviceViewItem.RegisterDevice_DeviceNotFound:
                    return new ucRegisterDevice_DeviceNotFound();
                case RegisterDeviceViewItem.RegisterDevice_DeviceUpdated:
                    return new ucRegisterDevice_DeviceUpdated();
                case RegisterDeviceViewItem.RegisterDevice_Successful:
                    return new ucRegisterDevice_Successful();
                case RegisterDeviceViewItem.RegisterDevice_Login:
                    return new ucRegisterDevice_Login();
                case RegisterDeviceViewItem.RegisterDevice_ForgotPassword:
                    return new ucRegisterDevice_ForgotPassword();
                case RegisterDeviceViewItem.RegisterDevice_SentPassword:
                    return new ucRegisterDevice_SentPassword();
                case RegisterDeviceViewItem.RegisterDevice_CouldNotRegister:
                    return new ucRegisterDevice_CouldNotRegister();
                default:
                    return null;
            }
        }

        /// <summary>
        /// Firmware-update views. Every handled value returns a freshly constructed control whose
        /// type name matches the enum value.
        /// </summary>
        public IFirmwareUpdateViewItem CreateFirmwareUpdateViewItem(FirmwareUpdateViewItem FirmwareUpdateView)
        {
            switch (FirmwareUpdateView)
            {
                case FirmwareUpdateViewItem.Firmware_ConnectToZeppelinAir:
                    return new ucFirmware_ConnectToZeppelinAir();
                case FirmwareUpdateViewItem.Firmware_ControlUpdateNeeded:
                    return new ucFirmware_ControlUpdateNeeded();
                case FirmwareUpdateViewItem.Firmware_CouldNotFindYourDevice:
                    return new ucFirmware_CouldNotFindYourDevice();
                case FirmwareUpdateViewItem.Firmware_DownloadInterrupted:
                    return new ucFirmware_DownloadInterrupted();
                case FirmwareUpdateViewItem.Firmware_FileCorrupt:
                    return new ucFirmware_FileCorrupt();
                case FirmwareUpdateViewItem.Firmware_FinishFirmwareUpdate:
                    return new ucFirmware_FinishFirmwareUpdate();
                case FirmwareUpdateViewItem.Firmware_FirmwareUpdate:
                    return new ucFirmware_FirmwareUpdate();
                // The three numbered driver-install steps are separate enum values and separate
                // control types, so each step is its own view rather than one control with a step
                // index.
                case FirmwareUpdateViewItem.Firmware_InstallNewDrivers_1:
                    return new ucFirmware_InstallNewDrivers_1();
                case FirmwareUpdateViewItem.Firmware_InstallNewDrivers_2:
                    return new ucFirmware_InstallNewDrivers_2();
                case FirmwareUpdateViewItem.Firmware_InstallNewDrivers_3:
                    return new ucFirmware_InstallNewDrivers_3();
                case FirmwareUpdateViewItem.Firmware_IsuFirmwareUpdate:
                    return new ucFirmware_IsuFirmwareUpdate();
                case FirmwareUpdateViewItem.Firmware_IsuFirmwareError:
                    return new ucFirmware_IsuFirmwareError();
                case FirmwareUpdateViewItem.Firmware_LostYourDevice:
                    return new ucFirmware_LostYourDevice();
                case FirmwareUpdateViewItem.Firmware_OutdatedFirmware:
                    return new ucFirmware_OutdatedFirmware();
                case FirmwareUpdateViewItem.Firmware_SetToDFUMode:
                    return new ucFirmware_SetToDFUMode();
                case FirmwareUpdateViewItem.Firmware_TurnOffZeppelinAir:
                    return new ucFirmware_TurnOffZeppelinAir();
                case FirmwareUpdateViewItem.Firmware_Unresponsive:
                    return new ucFirmware_Unresponsive();
                case FirmwareUpdateViewItem.Firmware_UnresponsiveReset:
                    return new ucFirmware_UnresponsiveReset();
                case FirmwareUpdateViewItem.Firmware_UpdateComplete:
                    return new ucFirmware_UpdateComplete();
                case FirmwareUpdateViewItem.Firmware_WhatsNew:
                    return new ucFirmware_WhatsNew();
                case FirmwareUpdateViewItem.Firmware_ZeppelinNeedsNewFirmware:
                    return new ucFirmware_ZeppelinNeedsNewFirmware();
                case FirmwareUpdateViewItem.Firmware_ReplugSpeakerCable:
                    return new ucFirmware_ReplugSpeakerCable();
                case FirmwareUpdateViewItem.Firmware_CheckConnectionWhileUpdating:
                    return new ucFirmware_CheckConnectionWhileUpdating();
                default:
                    return null;
            }
        }

        /// <summary>
        /// Takes ConfigHelpCardViewItem but returns IHelpCardViewItem. Four values are handled,
        /// each with its own new control, and anything else returns null.
        /// </summary>
        public IHelpCardViewItem CreateHelpCardViewItem(ConfigHelpCardViewItem HelpCardView)
        {
            switch (HelpCardView)
            {
                case ConfigHelpCardViewItem.AddDeviceSetup_HelpCard:
                    return new ucAddDeviceSetup_HelpCard();
                case ConfigHelpCardViewItem.AddNewDevice_Help_LEDHelpCard:
                    return new ucAddNewDevice_Help_LEDHelpCard();
                case ConfigHelpCardViewItem.DeviceInfoSettings_EditEthernetConnectionHelp:
                    return new ucDeviceInfoSettings_EditEthernetConnectionHelp();
                case ConfigHelpCardViewItem.DeviceInfoSettings_EditWiFiNetworkHelp:
                    return new ucDeviceInfoSettings_EditWiFiNetworkHelp();
                default:
                    return null;
            }
        }

    }
}
