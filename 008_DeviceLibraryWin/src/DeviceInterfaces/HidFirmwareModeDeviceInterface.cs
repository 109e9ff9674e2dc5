/*
 * Switches a HID device into and out of firmware mode over its raw handle. Both directions first
 * warn listeners that the device's interfaces will be lost, then act: entry sends the DfuMode
 * string command and logs the reply, and exit sends a feature report. The constructor copies the
 * handle, path and both report lengths from the HID model, and the identifier is resolved lazily
 * from the path.
 */
using System;
using DeviceLibrary.Common;
using DeviceLibrary.Core.DeviceInterfaces;
using DeviceLibrary.Win.Hid;
using Logger.Core;

namespace DeviceLibrary.Win.DeviceInterfaces
{
    internal class HidFirmwareModeDeviceInterface : DeviceInterface, IFirmwareModeDeviceInterface, IHidInterface
    {
        /// <summary>
        /// Sent as text through GetDataForCommand, together with the model's input and output
        /// report lengths.
        /// </summary>
        private const string DfuMode = "bt1_dfu_mode";
        private readonly IHidInteraction _hid;
        private readonly uint _inputReportLength;
        private readonly uint _outputReportLength;
        private readonly IntPtr _deviceRef;
        private readonly string _path;
        private string _deviceIdentifier;

        private static readonly ILog Logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public HidFirmwareModeDeviceInterface(IHidInteraction hid, HidDeviceModel hidModel)
        {
            Logger.Debug("Instantiating");

            _hid = hid;
            _deviceRef = hidModel.DeviceReference;
            _inputReportLength = hidModel.InputReportLength;
            _outputReportLength = hidModel.OutputReportLength;
            _path = hidModel.Path;

            RegisterPriorityForInterface(this, 200);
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

        #region IFirmwareModeDeviceInterface Implementation

        void IFirmwareModeDeviceInterface.EnterFirmwareMode()
        {
            // Listeners are warned before the command is sent, because the device is expected to
            // drop this interface once it switches.
            RaiseExpectLossOfInterfaces(DeviceIdentifier);
            PerformHidCommand(DfuMode);
        }

        void IFirmwareModeDeviceInterface.ExitFirmwareMode()
        {
            RaiseExpectLossOfInterfaces(DeviceIdentifier);
            // This is the same report the path-based firmware interface sends on exit, but here it
            // is addressed by handle.
            _hid.SendFeatureReport(_deviceRef, 0x03, 0xFF);
        }

        #endregion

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

        private void PerformHidCommand(string command)
        {
            // The reply is only logged; callers get no result and no failure signal.
            var reportData = _hid.GetDataForCommand(_deviceRef, command, _inputReportLength, _outputReportLength);
            Logger.InfoFormat("{0} - {1}", command, reportData);
        }
    }
}
