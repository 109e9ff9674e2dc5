/*
 * Declares the contracts around a speaker device: how firmware updates are started and how their
 * progress is reported, how settings changes are announced, and the full member set that discovery
 * code hands out as ISpeakerDevice. Firmware and settings work report back through callback
 * interfaces passed in by the caller, rather than through return values alone.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using DeviceLibrary.Win;

using DeviceLibrary.Core;

using RenviNix.Classes;
using Interop.UPNPlib;

namespace RenviNix.Interfaces
{
	/// <summary>
	/// Reports the update kind as a plain int, whose values follow the FIRMWARE_TYPE enum.
	/// </summary>
	public interface IFirmwareInitiate
	{
		/// <summary>
		/// Progress, reboots and errors flow through the supplied callback; the bool is the
		/// method's own result.
		/// </summary>
		bool ApplyFirmware(string filePath, IFirmwareProgressCallback progressCallback);
		bool PreConditions();
		bool ShouldDownloadFile();
		int FIRMWARE_TYPE { get; }
		DateTime StartTime { get; }
		TimeSpan Duration { get; }
		object SpeakerPackage { get; set; }
	}

	public interface IFirmwareProgressCallback
	{
		void SpeakerRebooting(ISpeakerDevice pDevice, bool lastTime = false);
		void FirmwareUploading(ISpeakerDevice pDevice, int pStage, float pProgressPercentage);
		/// <summary>
		/// Two overloads let an implementation report either a fixed ErrorStates value or an
		/// exception with a message.
		/// </summary>
		void FirmwareError(ISpeakerDevice pDevice, ErrorStates pError);
		void FirmwareError(ISpeakerDevice pDevice, Exception pException, string pError);
        
		void FirmwareUpdatingProgress(ISpeakerDevice pDevice, int pStage, float pProgressPercentage);
		void SpeakerReady(ISpeakerDevice pDevice);
		void FirmwareUpdatingMcuVersion(string pMcuFirmwareVersion);
		void TotalSteps(int pTotalSteps);
    }

	/// <summary>
	/// The value IFirmwareInitiate.FIRMWARE_TYPE gives for each kind of update.
	/// </summary>
	public enum FIRMWARE_TYPE
	{
		INTERFACE_USB = 0,
		INTERFACE_OTA = 1,
		INTERFACE_ISU = 2,
	}

	/// <summary>
	/// These are the values passed to IFirmwareProgressCallback.FirmwareError.
	/// </summary>
	public enum ErrorStates
	{
		None,
		DownloadError,
		LostDevice,
		FileCorrupt,
        RespondsPing,
	}


	/// <summary>
	/// Each change is announced twice, once before it and once after it, and the second call
	/// carries a success flag.
	/// </summary>
	public interface ISettingsProgressCallback
	{
		void WillChangeName(ISpeakerDevice pDevice, Dictionary<string, object> pDetails);
		void DidChangedName(ISpeakerDevice pDevice, Dictionary<string, object> pDetails, bool success);
		void WillChangeNetworking(ISpeakerDevice pDevice, Dictionary<string, object> pDetails);
		void DidChangedNetworking(ISpeakerDevice pDevice, Dictionary<string, object> pDetails, bool success);
		void InvalidParameters(ISpeakerDevice pDevice);
	}

	/// <summary>
	/// Receives the details dictionary together with the device it was applied to.
	/// </summary>
	public delegate void SetDetailsAction(Dictionary<string, object> fragments, ISpeakerDevice speakerDevice);

	/// <summary>
	/// Defines the methods/variables an instance of a speaker device must have.
	/// </summary>
	public interface ISpeakerDevice : IDisposable
	{
		DateTime CreatedDateTime { get; set; }

		bool IsConnected { get; set; }
		bool IsAlreadySetup { get; }
		bool UpdatingFirmware { get; set; }
		bool FirmwareUpdateIsInProgress { get; set; }
		
		bool RecoveryNeeded { get; }

		bool SupportsSpotify { get; }
		bool SupportsBluetooth { get; }
		bool SupportsClearingPairedList { get; }
		
		IEnumerable<string> BluetoothPairedList { get; }
		void ClearBluetoothPairedList();

		IFirmwareDriver GetFirmwareDriver { get; }
		string NewerFirmwareURL();

		bool ConnectTo(Action<ISpeakerDevice> pAction);
		void Disconnect();

		void GetWirelessScans(Action<List<string>> pAction);

		double WatchTimerValue { get; set; }

		//Settings
		void SetDetails(Dictionary<string, object> pDetails, SetDetailsAction pAction);
		/// <summary>
		/// A second SetDetails overload reports through an ISettingsProgressCallback instead of a
		/// single SetDetailsAction delegate.
		/// </summary>
		void SetDetails(Dictionary<string, object> pDetails, ISettingsProgressCallback settingsProgressCallback);
		bool ApplyFirmware(string filePath, IFirmwareProgressCallback callback);

		string Name { get; }
		string MacAddress { get; }
		string SerialNo { get; }
		string FullFirmwareVersion { get; }
		string McuFirmwareVersion { get; }
		string DefaultDeviceName { get; }

		SpeakerConnectionType ConnectionType { get; }
		SpeakerWirelessStrengthType Signal { get; }

		string SSID { get; }
		bool IsDHCP { get; }
		string IPAddress { get; }
		string SubnetAddress { get; }
		string GatewayAddress { get; }
		string DNS1Address { get; }
		string DNS2Address { get; }
		string Encryption { get; }

		void Log(string pLogStr);

		bool AllowedForDeviceName(char charToCheck);
		bool AllowedForPassword(char charToCheck);
		UPnPDevice UpnpDevice { get; }

		/// <summary>
		/// Lets callers decide whether two instances describe the same physical speaker.
		/// </summary>
		bool CheckForEqualSpeaker(ISpeakerDevice differentSpeaker);

		void RaiseNotifyPropertyChanged(string info);

		event PropertyChangedEventHandler PropertyChanged;
	}
}
