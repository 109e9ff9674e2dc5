/*
 * Reads and clears a HID device's list of paired devices. Init stores the device's MAC address as
 * its identifier and then collects the paired list into an in-memory list. To collect it, the code
 * sends one command and keeps reading replies while they contain the word CONTINUE. The exposed
 * list is that cached copy. Clearing first raises an expect-loss notice and then sends a reset
 * command.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using DeviceLibrary.Common;
using DeviceLibrary.Core.DeviceInterfaces;
using DeviceLibrary.Win.Hid;
using Logger.Core;

namespace DeviceLibrary.Win.DeviceInterfaces
{
    [ExcludeFromCodeCoverage]
    internal class HidPairedDeviceInterface : DeviceInterface, IPairedDeviceInterface, IHidInterface
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string MacAddress = "bt1_get_bt_mac";
        private const string UserReset = "bt1_user_reset";
        private const string PairedDevices = "bt1_get_paired_device_list";

        private readonly IHidInteraction _hid;
        private readonly uint _inputReportLength;
        private readonly uint _outputReportLength;
        private readonly nint _deviceRef;
        private readonly string _path;
        /// <summary>
        /// Filled only by GetPairedDeviceList and never emptied, so each Init call appends to the
        /// entries already present.
        /// </summary>
        private readonly List<string> _pairedDeviceList;
        private string _macAddress;

        public HidPairedDeviceInterface(IHidInteraction hid, HidDeviceModel hidModel)
        {
            Logger.Debug("Instantiating");

            _hid = hid;
            _deviceRef = hidModel.DeviceReference;
            _inputReportLength = hidModel.InputReportLength;
            _outputReportLength = hidModel.OutputReportLength;
            _path = hidModel.Path;

            _pairedDeviceList = new List<string>();

            RegisterPriorityForInterface(this, 200);
        }

        public override void Init()
        {
            // Stored as the identifier. DeviceIdentifier is null until Init has run.
            _macAddress = _hid.GetDataForCommand(_deviceRef, MacAddress, _inputReportLength, _outputReportLength);

            GetPairedDeviceList();
        }

        /// <summary>
        /// The seed value CONTINUE makes the loop run at least once. The loop ends at the first
        /// empty reply, or at a reply without CONTINUE in any letter case, and that last non-empty
        /// reply is still added.
        /// </summary>
        private void GetPairedDeviceList()
        {
            Logger.InfoFormat("Start - {0}", PairedDevices);

            _hid.SendCommand(_deviceRef, PairedDevices, _inputReportLength, (byte)1);

            var continueCmd = "CONTINUE";
            while (!string.IsNullOrEmpty(continueCmd) && continueCmd.ToUpperInvariant().Contains("CONTINUE"))
            {
                continueCmd = _hid.ReadCommand(_deviceRef, _outputReportLength);
                // With an empty reply, continue jumps to the loop condition, which is then false,
                // so the loop exits without adding anything.
                if (string.IsNullOrEmpty(continueCmd)) continue;

                // Everything from the last colon onward is cut off. For example,
                // AA:BB:CC:DD:EE:FF:CONTINUE becomes AA:BB:CC:DD:EE:FF.
                var deviceMac = continueCmd.Contains(":")
                    ? continueCmd.Remove(continueCmd.LastIndexOf(":", StringComparison.Ordinal))
                    : continueCmd;

                Logger.Info(deviceMac);

                _pairedDeviceList.Add(deviceMac);
            }

            Logger.InfoFormat("End - {0}", PairedDevices);
        }

        public override string DeviceIdentifier
        {
            get
            {
                return _macAddress;
            }
        }

        bool IPairedDeviceInterface.CanClearPairedDeviceList
        {
            get
            {
                return true;
            }
        }

        IEnumerable<string> IPairedDeviceInterface.PairedDeviceList
        {
            get
            {
                // Returns the live list object, so readers see entries added by a later Init.
                return _pairedDeviceList;
            }
        }

        void IPairedDeviceInterface.ClearPairedDeviceList()
        {
            // Listeners are told the interfaces will go away before the reset is sent. The cached
            // _pairedDeviceList keeps its entries.
            RaiseExpectLossOfInterfaces(DeviceIdentifier);
            _hid.SendCommand(_deviceRef, UserReset, _inputReportLength, (byte)1);
        }

        void IDeviceInterface.Cleanup()
        {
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
