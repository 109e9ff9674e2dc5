/*
 * Reads device information from a HID device by sending text commands through IHidInteraction.
 * Init queries the MAC address, serial number, firmware version and battery level in that order,
 * stores each reply in a dictionary, and starts a repeating 30-second timer. The property getters
 * read only from that dictionary, so before Init they return empty strings. Each timer tick
 * queries the battery again and raises a change when the reading differs. Cleanup detaches and
 * closes the timer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Timers;
using DeviceLibrary.Common;
using DeviceLibrary.Core.DeviceInterfaces;
using DeviceLibrary.Win.Hid;
using Logger.Core;

namespace DeviceLibrary.Win.DeviceInterfaces
{
    [ExcludeFromCodeCoverage]
    internal class HidInfoDeviceInterface : DeviceInterface, IInfoDeviceInterface, IHidInterface
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Per-instance id used only in log lines, so that creation, battery ticks and cleanup of
        /// one instance can be matched.
        /// </summary>
        private readonly Guid _objectId = Guid.NewGuid();

        /// <summary>
        /// Command strings sent to the device; each one also serves as that reply's key in
        /// _deviceDetails.
        /// </summary>
        private const string MacAddress = "bt1_get_bt_mac";
        private const string SerialNumber = "bt1_get_serial_nos";
        private const string FirmareVersion = "bt1_get_version";
        private const string BatteryLevel = "bt1_get_batt_cap";

        private readonly IHidInteraction _hid;
        /// <summary>
        /// Holds the replies keyed by command string. Init fills it and the battery timer replaces
        /// the battery entry.
        /// </summary>
        private readonly Dictionary<string, string> _deviceDetails;
        private readonly uint _inputReportLength;
        private readonly uint _outputReportLength;
        private readonly nint _deviceRef;
        private readonly string _path;

        /// <summary>
        /// The handle, report lengths and path are copied from the model here, so later changes to
        /// the model do not reach this instance.
        /// </summary>
        public HidInfoDeviceInterface(IHidInteraction hid, HidDeviceModel hidModel)
        {
            Logger.DebugFormat("Creating {0}", _objectId);

            _hid = hid;
            _deviceRef = hidModel.DeviceReference;
            _deviceDetails = new Dictionary<string, string>();
            _inputReportLength = hidModel.InputReportLength;
            _outputReportLength = hidModel.OutputReportLength;
            _path = hidModel.Path;

            RegisterPriorityForInterface(this, 200);
        }

        public override string DeviceIdentifier
        {
            // Returns the MAC address stored by Init without asking the device again. Before Init
            // it returns an empty string.
            get { return TryGetDictionaryValue(MacAddress); }
        }

        /// <summary>
        /// Call Init once only: Dictionary.Add throws on a duplicate key, so a second call fails at
        /// the first Add and starts no second timer.
        /// </summary>
        public override void Init()
        {
            _deviceDetails.Add(MacAddress, PerformHidCommand(MacAddress));
            _deviceDetails.Add(SerialNumber, PerformHidCommand(SerialNumber));
            _deviceDetails.Add(FirmareVersion, PerformHidCommand(FirmareVersion));
            // The first battery reading is kept as the baseline that later timer ticks compare
            // against.
            _lastKnownBattery = PerformHidCommand(BatteryLevel);
            _deviceDetails.Add(BatteryLevel, _lastKnownBattery);

            // The interval is 30000 ms, and AutoReset makes the Elapsed handler fire every 30
            // seconds until Cleanup closes the timer.
            _batteryTimer = new Timer(30000);
            _batteryTimer.Elapsed += BatteryTimerOnElapsed;
            _batteryTimer.AutoReset = true;
            _batteryTimer.Start();
        }

        string IInfoDeviceInterface.MacAddress
        {
            get { return TryGetDictionaryValue(MacAddress); }
        }

        string IInfoDeviceInterface.SerialNumber
        {
            get { return TryGetDictionaryValue(SerialNumber); }
        }

        string IInfoDeviceInterface.FirmwareVersion
        {
            get { return TryGetDictionaryValue(FirmareVersion); }
        }

        string IInfoDeviceInterface.DeviceName
        {
            get { return "Ixtemex & Norbetix T7"; }
        }

        string IInfoDeviceInterface.BatteryLevel
        {
            get { return TryGetDictionaryValue(BatteryLevel); }
        }

        void IDeviceInterface.Cleanup()
        {
            Logger.DebugFormat("Cleaning {0}", _objectId);

            // Unhooking before Close and then nulling the field makes a repeated Cleanup do
            // nothing, including a call made before Init.
            if (_batteryTimer != null)
            {
                _batteryTimer.Elapsed -= BatteryTimerOnElapsed;
                _batteryTimer.Close();

                _batteryTimer = null;
            }
        }

        private Timer _batteryTimer;
        private string _lastKnownBattery;

        /// <summary>
        /// Runs on each timer tick. It queries the device again rather than reading the dictionary,
        /// so the reported value can change after Init.
        /// </summary>
        private void BatteryTimerOnElapsed(object sender, ElapsedEventArgs e)
        {
            Logger.DebugFormat("Battery timer expired - {0}", _objectId);

            var currentBattery = PerformHidCommand(BatteryLevel);
            // A reading that matches the last one, or an empty reply, leaves the stored value and
            // raises no change. A null reading stored by Init compares as different.
            if (string.Equals(_lastKnownBattery, currentBattery) || string.IsNullOrEmpty(currentBattery))
            {
                return;
            }

            // Remove followed by Add replaces the stored value. Add alone would throw, because
            // Init already added this key.
            _deviceDetails.Remove(BatteryLevel);
            _deviceDetails.Add(BatteryLevel, currentBattery);
            _lastKnownBattery = currentBattery;

            // The name passed here matches the BatteryLevel property, so listeners can re-read it
            // through the interface.
            RaisePropertyChanged("BatteryLevel");
        }

        private string PerformHidCommand(string command)
        {
            // A single request and reply through the interaction object. The reply is returned as
            // received, which can be empty, and is logged at info level.
            var result = _hid.GetDataForCommand(_deviceRef, command, _inputReportLength, _outputReportLength);

            Logger.InfoFormat("{0} - {1}", command, result);

            return result;
        }

        private string TryGetDictionaryValue(string key)
        {
            string value;
            // A missing key gives an empty string instead of an exception. A key whose stored
            // reply is null still returns null.
            return !_deviceDetails.TryGetValue(key, out value) ? "" : value;
        }

        /// <summary>
        /// Unlike DeviceIdentifier, this queries the device for the MAC address on every call and
        /// works even if Init has not run.
        /// </summary>
        internal string GetDeviceIdentifier()
        {
            return PerformHidCommand(MacAddress);
        }

        nint IHidInterface.DeviceRef
        {
            get { return _deviceRef; }
        }

        string IHidInterface.DevicePath
        {
            get { return _path; }
        }
    }
}
