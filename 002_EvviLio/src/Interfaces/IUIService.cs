/*
 * Contract through which views report user actions and ask the application to switch screens. It
 * covers click handlers for adding, selecting, updating and registering speakers, and Load methods
 * that take a view enum from Common.Enums plus optional state data. It also provides device
 * lookups, an error message box that returns the pressed button, and storage of firmware upgrade
 * details. The current registration screen and device config screen are exposed as settable
 * properties.
 */
using EvviLio.Common;

namespace EvviLio.Interfaces
{
    public interface IUIService
    {
        void AddNewDeviceClicked();
        void AddNewDeviceClickedFromHelp(SpeakerInformationManager.SpeakerInfoPackage deviceType);
        void RescanNetworkClicked();

        void SpeakerDevice_AddSetupClicked(View.ISpeakerDeviceViewItem obj);
        void SpeakerDevice_SelectClicked(View.ISpeakerDeviceViewItem obj);
        void SpeakerDevice_UpdateFirmwareClicked(View.ISpeakerDeviceViewItem obj);
        void SpeakerDevice_RegisterDeviceClicked(View.ISpeakerDeviceViewItem obj);
        void SpeakerDevice_UpdateDetailsStarted();
        void SpeakerDevice_UpdateDetailsFinished();
        void LoadDeviceConfigViewItem(Common.Enums.DeviceConfigViewItem deviceConfigViewType, object stateData = null);
		void DeviceConfigCloseAction();
        void LoadHelpCardViewItem(Common.Enums.ConfigHelpCardViewItem helpCardViewType, object stateData = null);
        void LoadRegisterDeviceViewItem(Common.Enums.RegisterDeviceViewItem registerDeviceViewType, object stateData = null);
		void LoadFirmwareUpdateViewItem(Common.Enums.FirmwareUpdateViewItem firmwareUpdateViewType, object stateData = null);
        void GetUsbDeviceIntoSelectorView();

		Common.Enums.RegisterDeviceViewItem CurrentRegistrationState { get; set; }
        Common.Enums.DeviceConfigViewItem CurrentUPnPState { get; set; }
        
		void DeviceConfigHelpCloseAction();
		void SetFirmwareUpdating(bool state);
		bool NameExistsInCarousel(string value);
		void SetNameExistsList();
		View.ISpeakerDeviceViewItem GetSelectedDevice();
		View.ISpeakerDeviceViewItem GetDeviceByMACId(string macId);
        /// <summary>
        /// Returns the ErrorMessageButtons member that was chosen; the middle and left captions are
        /// optional, so a caller can pass only the right one.
        /// </summary>
        Common.Enums.ErrorMessageButtons LoadErrorMessageBox(string title, string content, string rightButton, string middleButton = "", string leftButton = "");
        void CloseErrorMessageBox();

		void SetUpgradeDataDetails(string _macAddress, string _initialFirmware, string _finalFirmwareVersion, int _attempts, bool setToNull = false);
		Dds.DdsDataFirmwareUpgradeStoredData GetUpgradeDataDetails();
		void ChangeScanTimer(int newTime);
		void ClearKnownDevices();
	}
}
