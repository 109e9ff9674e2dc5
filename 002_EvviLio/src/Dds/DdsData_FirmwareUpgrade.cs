/*
 * Holds per-upgrade values and a row factory for firmware upgrade data. Each
 * DdsDataFirmwareUpgradeStoredData subscribes in its constructor to the static USB detection event
 * and clears CurrentDevice when a detection reports a removal rather than an arrival.
 */
using System;
using DdsBase;

namespace EvviLio.Dds
{
    public class DdsDataFirmwareUpgradeStoredData
    {
        public int attempts;

        public object CurrentDevice { get; set; }

        /// <summary>
        /// These strings start empty, not null.
        /// </summary>
        public string macAddress = "";
        public string initialFirmwareVersion = "";
        public string finalFirmwareVersion = "";

        public DdsDataFirmwareUpgradeStoredData()
        {
            RenviNix.Classes.SpeakerUsbDiscovery.UsbDetectionEvent += UsbDetectionEvent;
        }

        void UsbDetectionEvent(object sender, EventArgs eventArgs)
        {
            // Remove the current speaker if it has been removed
            // i.e. disconnected
            if (!((RenviNix.Classes.UsbDetectedEventArgs)eventArgs).Arrival)
            {
                CurrentDevice = null;
            }
        }
    }

    class DDSData_FirmwareUpgrade
    {
        const string NotAvailable = "not available";
        public string TableName
        {
            get { return ""; }
        }
        public object CreateRowObject()
        {
            return new DdsDataFirmwareUpgradeDdsRow();
        }
        public static void Log(string startTime, string macAddress, string initialFirmwareVersion, string finalFirmwareVersion, string attempts, string timeTaken)
        {
        }
    }
}
