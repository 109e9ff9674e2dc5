/*
 * Represents a HID device that can be flashed. It supplies a firmware driver from the factory for
 * this device's identifier and exposes the raw handle and path through IHidInterface. It registers
 * at priority 300, higher than the 200 used by the other HID interfaces here, and keeps no state
 * beyond the fields copied from the model.
 */
using System;
using DeviceLibrary.Common;
using DeviceLibrary.Core;
using DeviceLibrary.Core.DeviceInterfaces;
using DeviceLibrary.Win.FirmwareDrivers;
using DeviceLibrary.Win.Hid;
using Logger.Core;

namespace DeviceLibrary.Win.DeviceInterfaces
{
    internal class HidFirmwareDeviceInterface : DeviceInterface, IFirmwareDeviceInterface, IHidInterface
    {
        private readonly IHidInteraction _hid;
        private readonly IFirmwareDriverFactory _driverFactory;
        private readonly IntPtr _deviceRef;
        private readonly string _path;
        /// <summary>
        /// The constructor does no lookup, so this is filled on the first read of DeviceIdentifier.
        /// </summary>
        private string _deviceIdentifier;

        private static readonly ILog Logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public HidFirmwareDeviceInterface(IHidInteraction hid, HidDeviceModel hidModel, IFirmwareDriverFactory driverFactory)
        {
            Logger.Debug("Instantiating");

            _hid = hid;
            _driverFactory = driverFactory;
            _deviceRef = hidModel.DeviceReference;
            _path = hidModel.Path;

            RegisterPriorityForInterface(this, 300);
        }

        public override string DeviceIdentifier
        {
            get
            {
                if (string.IsNullOrEmpty(_deviceIdentifier))
                {
                    _deviceIdentifier = _hid.GetLocationId(_path);
                }

                return _deviceIdentifier;
            }
        }

        public override void Init()
        {
        }

        public IFirmwareDriver GetFirmwareDriver()
        {
            // The cast assumes the factory returns that concrete type. Assigning ExpectLossAction
            // lets the driver call this interface's RaiseExpectLossOfInterfaces when the device is
            // about to drop.
            var driver = _driverFactory.GetFirmwareDriver<HidFirmwareDriver>(DeviceIdentifier);

            ((HidFirmwareDriver)driver).ExpectLossAction = RaiseExpectLossOfInterfaces;

            return driver;
        }

        #region IHIDInterface Implementation

        IntPtr IHidInterface.DeviceRef
        {
            get { return _deviceRef; }
        }

        string IHidInterface.DevicePath
        {
            get { return _path; }
        }

        #endregion

        void IDeviceInterface.Cleanup()
        {
        }
    }
}
