/*
 * Plain value-type rows for device setup, firmware upgrade and registration records. Every field
 * is held as a string, including counts, durations and timestamps, and a default row has all
 * fields null.
 */
namespace EvviLio.Dds
{
	public struct DdsDataDeviceSetupDdsRow
	{
		public string macAddress;
		public string name;
		public string ssid;
		public string encrypt;
		public string scanEncrypt;
		public string firmware;
		public string networkType;
		public string bssid;
		public string lTimestamp;
	}
	public struct DdsDataFirmwareUpgradeDdsRow
	{
		public string startTime;
		public string osVersion;
		public string macAddress;
		public string initialFirmwareVersion;
		public string finalFirmwareVersion;
		public string attempts;
		public string timeTaken;
	}
	public struct DdsDataRegistrationCdsRow
	{
		public string name;
		public string macId;
		public string email;
	}
}
