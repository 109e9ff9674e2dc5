/*
 * Implements the firmware driver contract with no behaviour: the constructor discards its UPnP
 * interaction, ApplyFirmware returns immediately, and none of the three events is raised anywhere
 * in the class.
 */
using System;
using DeviceLibrary.Core;
using DeviceLibrary.Core.CustomEventArgs;
using DeviceLibrary.Win.UPnP;

namespace DeviceLibrary.Win.FirmwareDrivers
{
    internal class WmsUPnPFirmwareDriver : IFirmwareDriver
    {
        #region Implementation of IFirmwareDriver

        public event EventHandler<FirmwareUpdateSucceededEventArgs> FirmwareUpdateSucceeded;
        public event EventHandler<FirmwareProgressEventArgs> FirmwareProgessChanged;
        public event EventHandler<FirmwareUpdateFailureEventArgs> FirmwareUpdateFailure;

        internal WmsUPnPFirmwareDriver(IUPnPInteraction upnpInteraction)
        {
        }

        void IFirmwareDriver.ApplyFirmware(string path)
        {
        }

        #endregion
    }
}
