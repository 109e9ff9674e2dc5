/*
 * Exposes a HID headset as a device interface that reports MAC address, firmware version, serial
 * number and battery level, and can switch the device into firmware mode. Init queries the device
 * once through the HID wrapper and caches each reply in a dictionary keyed by command. The info
 * properties read only that cache, so they return "" until Init has run. A 30-second timer then
 * re-reads the battery, updates the cached value and raises a BatteryLevel property change only
 * when the text differs; Cleanup detaches and closes that timer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Timers;
using DeviceLibrary.Common;
using DeviceLibrary.Core.CustomEventArgs;
using DeviceLibrary.Core.DeviceInterfaces;
using DeviceLibrary.Win.FirmwareDrivers;
using DeviceLibrary.Win.Hid;
using DeviceLibrary.Win.HidBlueCreation;
using Logger.Core;

namespace DeviceLibrary.Win.DeviceInterfaces
{
    internal class BlueCreationDeviceInterface : DeviceInterface, IInfoDeviceInterface, IFirmwareModeDeviceInterface
    {
        private readonly string _path;
        private readonly IHidInteraction _wrapper;
        /// <summary>
        /// Set in the constructor but left mutable so DeviceIdentifier can retry the lookup if it
        /// first came back null or empty.
        /// </summary>
        private string _deviceIdentifier;

        //Used to hold all key value pairs
        private readonly Dictionary<BlueCreationCommand, string> _deviceDetails;

        private Timer _batteryTimer;
        /// <summary>
        /// Last accepted battery percentage; GetBatteryPercent falls back to it when a reading
        /// cannot be parsed, and the timer compares against it to decide whether to raise a change.
        /// </summary>
        private string _lastKnownBattery;

        private static readonly ILog Logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public BlueCreationDeviceInterface(string path, IHidInteraction wrapper, int priority = 200)
        {
            Logger.Debug("Instantiating");

            _path = path;
            _wrapper = wrapper;

            _deviceIdentifier = wrapper.GetLocationId(_path);

            _deviceDetails = new Dictionary<BlueCreationCommand, string>();

            RegisterPriorityForInterface(this, priority);
        }

        public override string DeviceIdentifier
        {
            get
            {
                // Lazy retry: while the cached identifier is null or empty, each read performs the
                // lookup again until a non-empty value sticks.
                if (string.IsNullOrEmpty(_deviceIdentifier))
                {
                    _deviceIdentifier = _wrapper.GetLocationId(_path);
                }

                return _deviceIdentifier;
            }
        }

        /// <summary>
        /// Must run only once per instance: Dictionary.Add throws on a second call because the keys
        /// already exist. Each query is a blocking round trip through PerformHidCommand.
        /// </summary>
        public override void Init()
        {
            _deviceDetails.Add(BlueCreationCommand.GetBtMac, PerformHidCommand(BlueCreationCommand.GetBtMac));
            _deviceDetails.Add(BlueCreationCommand.GetBootMode, PerformHidCommand(BlueCreationCommand.GetBootMode));
            _deviceDetails.Add(BlueCreationCommand.GetVersion, PerformHidCommand(BlueCreationCommand.GetVersion));

            // This read happens before _lastKnownBattery has any value, so an unparsable first
            // reply is stored as the raw reply text.
            _lastKnownBattery = GetBatteryPercent();
            _deviceDetails.Add(BlueCreationCommand.GetBattCurrCharge, _lastKnownBattery);

            //Set a timer to check for battery level
            _batteryTimer = new Timer(30000); //30 seconds
            _batteryTimer.Elapsed += BatteryTimerOnElapsed;
            // AutoReset keeps Elapsed firing every 30 s until Cleanup closes the timer; the
            // handler runs on a thread-pool thread, not the caller's.
            _batteryTimer.AutoReset = true;
            _batteryTimer.Start();
        }

        #region Implementation of IInfoDeviceInterface

        string IInfoDeviceInterface.MacAddress
        {
            get { return TryGetDictionaryValue(BlueCreationCommand.GetBtMac); }
        }

        string IInfoDeviceInterface.SerialNumber
        {
            get { return DeviceIdentifier; }
        }

        string IInfoDeviceInterface.FirmwareVersion
        {
            get { return TryGetDictionaryValue(BlueCreationCommand.GetVersion); }
        }

        string IInfoDeviceInterface.DeviceName
        {
            get { return "Contoso Headphones"; }
        }

        string IInfoDeviceInterface.BatteryLevel
        {
            get
            {
                //This is done on the fly with a timer so we dont need to call method here
                return TryGetDictionaryValue(BlueCreationCommand.GetBattCurrCharge);
            }
        }

        #endregion

        #region Implementation of IFirmwareModeDeviceInterface

        void IFirmwareModeDeviceInterface.EnterFirmwareMode()
        {
            // Listeners are warned before the command goes out, because the device is expected to
            // drop this interface once it switches. Unlike PerformHidCommand, this sends the enum
            // member's name rather than its numeric value.
            RaiseExpectLossOfInterfaces(DeviceIdentifier);
            _wrapper.SendCommand(_path, Enum.GetName(typeof(BlueCreationCommand), BlueCreationCommand.DfuMode), 0, 0);
        }

        void IFirmwareModeDeviceInterface.ExitFirmwareMode()
        {
            //Firmware driver is in charge of this
        }

        #endregion

        void IDeviceInterface.Cleanup()
        {
            // The null check lets Cleanup be called again, or before Init, without effect.
            if (_batteryTimer != null)
            {
                _batteryTimer.Elapsed -= BatteryTimerOnElapsed;
                _batteryTimer.Close();
                _batteryTimer = null;
            }
        }

        private string PerformHidCommand(BlueCreationCommand command)
        {
            // The command travels as its numeric enum value in invariant-culture text, so a member
            // whose value is 5 is sent as "5".
            string reportData = _wrapper.GetDataForCommand(_path, Convert.ToInt32(command).ToString(CultureInfo.InvariantCulture), 0, 0);
            Logger.InfoFormat("[{0}] - [{1}]", command, reportData);
            return reportData;
        }

        private string TryGetDictionaryValue(BlueCreationCommand key)
        {
            string rv;
            // A missing key yields "" rather than null or an exception.
            return _deviceDetails.TryGetValue(key, out rv) ? rv : "";
        }

        private string GetBatteryPercent()
        {
            string resultString = PerformHidCommand(BlueCreationCommand.GetBattCurrCharge);
            
            Int32 parsedInt;
            // A trailing "mV" is stripped before parsing, so "3475mV" parses as 3475; empty or
            // other text takes the fallback path.
            if (string.IsNullOrEmpty(resultString) || !Int32.TryParse(resultString.Replace("mV", ""), out parsedInt))
            {
                Logger.WarnFormat("Could not parse value - [{0}]", resultString);

                // On the first read from Init nothing is known yet, so the raw reply, possibly
                // empty, is returned unchanged.
                if (string.IsNullOrEmpty(_lastKnownBattery))
                {
                    Logger.WarnFormat("_lastKnownBattery is empty, using [{0}]", resultString);
                    return resultString;
                }

                Logger.WarnFormat("_lastKnownBattery has a value, using [{0}]", _lastKnownBattery);
                return _lastKnownBattery;
            }

            string returnString;

            //Convert the millivolt reading to a percentage
            float t1 = parsedInt - 2750.0f;
            // Linear map from 2750 mV (0%) to 4200 mV (100%): 3475 mV gives 725 / 1450 * 100 = 50.
            float t2 = t1/1450.0f*100.0f;

            // Out-of-range readings are clamped: 4300 mV gives about 106.9 and is reported as
            // "100"; 2600 mV gives a negative value and is reported as "0".
            if (t2 > 100)
            {
                returnString = "100";
            }
            else if (t2 < 0)
            {
                returnString = "0";
            }
            else
            {
                // Convert.ToInt32 rounds to the nearest integer rather than truncating, so 66.6
                // becomes "67".
                returnString = Convert.ToInt32(t2).ToString(CultureInfo.InvariantCulture);
            }

            Logger.InfoFormat("Battery percent - [{0}]", t2);
            return returnString;
        }

        #region Timer Methods

        //Handles timer recall and firing property changed for BatteryLevel
        private void BatteryTimerOnElapsed(object sender, ElapsedEventArgs e)
        {
            //Get the new battery level
            string newBattery = GetBatteryPercent();

            // An empty result never replaces the cached value, and an unchanged percentage raises
            // no event.
            if (!string.IsNullOrEmpty(newBattery) && !string.Equals(_lastKnownBattery, newBattery))
            {
                // Remove then Add replaces the entry; Add alone would throw because Init already
                // added this key.
                _deviceDetails.Remove(BlueCreationCommand.GetBattCurrCharge);
                _deviceDetails.Add(BlueCreationCommand.GetBattCurrCharge, newBattery);
                _lastKnownBattery = newBattery;

                // Listeners that re-read BatteryLevel after this event get newBattery from the
                // cache.
                RaisePropertyChanged("BatteryLevel");
            }
        }
        #endregion
    }
}
