/*
 * Enumerations naming the application's states, the screens of each panel (device config, help
 * cards, device selector, firmware update, registration) and the buttons of an error message box.
 * No member has an explicit value, so each gets the integer of its position, counting from zero.
 * Every enum except ApplicationState starts with None, which is therefore its default value.
 */
namespace EvviLio.Common
{
	namespace Enums
	{
		/// <summary>
		/// Starts with Idle, so an unset ApplicationState field reads as Idle rather than as any
		/// scanning or updating state.
		/// </summary>
		public enum ApplicationState
		{
			Idle,
			ScanningForDevices,
			DeviceSelected,
			AddingNewDevice,
			UpdatingDevice
		}
		public enum ConfigHelpCardViewItem
		{
			None,
			AddDeviceSetup_HelpCard,
			AddNewDevice_Help_LEDHelpCard,
			DeviceInfoSettings_EditEthernetConnectionHelp,
			DeviceInfoSettings_EditWiFiNetworkHelp
		}
		public enum DeviceConfigViewItem
		{
			None,
			No_device_selected,
			AddDeviceSetup_Congratulations,
			AddDeviceSetup_NoWifi,
			AddDeviceSetup_OutdatedFirmwareDetails,
			AddDeviceSetup_SendingInfo,
			AddDeviceSetup_UsingAirPlay,
			Add_Device_Setup_Info,
			AddNewDevice_30PinSolidRed,
			AddNewDevice_30PinResetAndReturn,
			AddNewDevice_EnterDeviceInfo,
			AddNewDevice_GettingStarted,
			AddNewDevice_PlugInYourSpeaker,
			AddNewDevice_RemoveEthernetCable,
			AddNewDevice_TheDeviceLEDShouldBrieflyPulse,
			AddNewDevice_WhatColourIsTheLED,
			AddNewDevice_WhichSpeakerAreYouTryingToSetup,
			DeviceInfoSettings,
			DeviceInfoSettings_Firmware,
			DeviceInfoSettings_Settings,
			/// <summary>
			/// Sits after the DeviceInfoSettings members, so its integer value is fixed by that
			/// position; moving it next to the other AddNewDevice members would renumber it and
			/// every member after it.
			/// </summary>
			AddNewDevice_ThereAreNoListeningPortPluginDevices,
			AddNewDevice_JoiningTheSpeakerToYourHomeNetwork
		}
		public enum DeviceSelectorViewItem
		{
			None,
			AP_WiFi_device_discovered,
			Scanning_for_WiFi_devices,
			Selected_Speaker_Device,
			Selected_Speaker_Device_for_Setup
		}
		/// <summary>
		/// Returned by IUIService.LoadErrorMessageBox to report the pressed button; None is 0,
		/// RightButton 1, MiddleButton 2 and LeftButton 3.
		/// </summary>
		public enum ErrorMessageButtons
		{
			None,
			RightButton,
			MiddleButton,
			LeftButton
		}
		public enum FirmwareUpdateViewItem
		{
			None,
			Firmware_ConnectToZeppelinAir,
			Firmware_ControlUpdateNeeded,
			Firmware_CouldNotFindYourDevice,
			Firmware_DownloadInterrupted,
			Firmware_FileCorrupt,
			Firmware_FinishFirmwareUpdate,
			Firmware_FirmwareUpdate,
			Firmware_InstallNewDrivers_1,
			Firmware_InstallNewDrivers_2,
			Firmware_InstallNewDrivers_3,
			Firmware_IsuFirmwareUpdate,
			Firmware_IsuFirmwareError,
			Firmware_LostYourDevice,
			Firmware_OutdatedFirmware,
			Firmware_SetToDFUMode,
			Firmware_TurnOffZeppelinAir,
			Firmware_Unresponsive,
			Firmware_UnresponsiveReset,
			Firmware_UpdateComplete,
			Firmware_WhatsNew,
			Firmware_ZeppelinNeedsNewFirmware,
			Firmware_ReplugSpeakerCable,
			Firmware_CheckConnectionWhileUpdating
		}
		public enum RegisterDeviceViewItem
		{
			None,
			RegisterDevice_MasterView,
			RegisterDevice_Choice,
			RegisterDevice_CouldNotRegister,
			RegisterDevice_EnterUserDetails,
			RegisterDevice_Device,
			RegisterDevice_DeviceAlreadyRegistered,
			RegisterDevice_DeviceNotFound,
			RegisterDevice_DeviceUpdated,
			RegisterDevice_ForgotPassword,
			RegisterDevice_Login,
			RegisterDevice_SentPassword,
			RegisterDevice_Start,
			RegisterDevice_Successful
		}
	}
}
