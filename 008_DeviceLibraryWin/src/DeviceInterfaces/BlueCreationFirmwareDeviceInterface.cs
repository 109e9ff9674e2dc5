/*
 * Represents the same kind of headset while it runs in firmware-update mode. Entering firmware
 * mode does nothing here. Exiting warns listeners and then sends a HID feature report addressed by
 * path. GetFirmwareDriver hands out a driver from the factory, wired so the driver can announce
 * that this device's interfaces are about to disappear. Init and Cleanup are empty, so the object
 * holds nothing beyond the wrapper, factory and path.
 */
using System.Reflection;
using DeviceLibrary.Common;
using DeviceLibrary.Core;
using DeviceLibrary.Core.DeviceInterfaces;
using DeviceLibrary.Win.FirmwareDrivers;
using DeviceLibrary.Win.Hid;
using DeviceLibrary.Win.HidBlueCreation;
using Logger.Core;

namespace DeviceLibrary.Win.DeviceInterfaces
{
    internal class BlueCreationFirmwareDeviceInterface : DeviceInterface, IFirmwareModeDeviceInterface, IFirmwareDeviceInterface
    {
        private readonly string _path;
        private readonly IHidInteraction _wrapper;
        private readonly IFirmwareDriverFactory _driverFactory;
        private string _deviceIdentifier;

        private static readonly ILog Logger = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        public BlueCreationFirmwareDeviceInterface(string path, IHidInteraction wrapper, IFirmwareDriverFactory driverFactory, int priority = 200)
        {
            Logger.Debug("Instantiating");

            _path = path;
            _wrapper = wrapper;
            _driverFactory = driverFactory;

            _deviceIdentifier = wrapper.GetLocationId(_path);

            RegisterPriorityForInterface(this, priority);
        }

        public override string DeviceIdentifier
        {
            get
            {
                // Retries the location lookup on each read while the cached identifier is null or
                // empty.
                if (string.IsNullOrEmpty(_deviceIdentifier))
                {
                    _deviceIdentifier = _wrapper.GetLocationId(_path);
                }

                return _deviceIdentifier;
            }
        }

        public override void Init()
        {
        }

        #region IFirmwareModeDeviceInterface Implmentation

        void IFirmwareModeDeviceInterface.EnterFirmwareMode()
        {
            //Firmware driver is in charge of this
        }

        void IFirmwareModeDeviceInterface.ExitFirmwareMode()
        {
            // Listeners are warned before the report that takes the device out of firmware mode is
            // sent, so they can drop this interface first.
            RaiseExpectLossOfInterfaces(DeviceIdentifier);
            _wrapper.SendFeatureReport(_path, (byte)0x03, (byte)0xFF);
        }

        #endregion

        #region IFirmwareDeviceInterface Implementation

        IFirmwareDriver IFirmwareDeviceInterface.GetFirmwareDriver()
        {
            // The driver is requested by this device's identifier. The cast below assumes the
            // factory returns that concrete type, and assigning ExpectLossAction lets the driver
            // call this interface's RaiseExpectLossOfInterfaces.
            var driver = _driverFactory.GetFirmwareDriver<BlueCreationFirmwareDriver>(DeviceIdentifier);

            ((BlueCreationFirmwareDriver)driver).ExpectLossAction = RaiseExpectLossOfInterfaces;

            return driver;
        }

        #endregion

        void IDeviceInterface.Cleanup()
        {
        }
    }
}
