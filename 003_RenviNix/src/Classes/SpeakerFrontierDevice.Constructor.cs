/*
 * Builds the RenviNix speaker wrapper around a library device. The constructor picks the best
 * interface for each protocol, then wires its own methods into a SpeakerDevice as delegates and
 * flags. That target is the execution-context device when one is given, and the wrapper itself
 * otherwise, so callers of that device reach this wrapper's behaviour.
 */
using System;
using System.Reflection;

using DeviceLibrary.Core;
using DeviceLibrary.Core.DeviceInterfaces;

using Logger.Core;

namespace RenviNix.Classes
{
    internal sealed partial class SpeakerFrontierDevice
    {
        /// <summary>
        /// Takes the best interface of each kind from the library device and routes the
        /// execution-context device's setup check, name rule, firmware driver and paired list to
        /// them; the discovery routes the remaining calls after construction.
        /// </summary>
        internal SpeakerFrontierDevice(IDevice device, SpeakerDevice executionContextDevice)
        {
            _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            _executionContextDevice = executionContextDevice;

            _infoInterface = device.BestInterfaceForProtocol<IInfoDeviceInterface>();
            _setupInterface = device.BestInterfaceForProtocol<ISetupDeviceInterface>();
            _settingsInterface = device.BestInterfaceForProtocol<ISettingsDeviceInterface>();
            _wlanInterface = device.BestInterfaceForProtocol<IWlanDeviceInterface>();
            _networkInterface = device.BestInterfaceForProtocol<INetworkDeviceInterface>();
            _firmwareInterface = device.BestInterfaceForProtocol<IFirmwareDeviceInterface>();
            // The firmware and paired interfaces are null-checked below; the others are stored as
            // returned.
            _pairedInterface = device.BestInterfaceForProtocol<IPairedDeviceInterface>();

            SpeakerDevice context = _executionContextDevice ?? this;
            context.IsAlreadySetupFunc = IsAlreadySetup;
            context.AllowedForDeviceNameDefaultFunc = AllowedForDeviceName;
            // The lambda reads _firmwareInterface when it is called, not now. It yields null when
            // there is no firmware interface.
            context.GetFirmwareDriverFunc = () => _firmwareInterface == null ? null : _firmwareInterface.GetFirmwareDriver();
            // Without a paired interface, the Bluetooth flags, the list and the clear action are
            // left untouched on the context.
            if (_pairedInterface != null)
            {
                context.SupportsBluetooth = true;
                context.SupportsClearingPairedList = _pairedInterface.CanClearPairedDeviceList;
                context.BluetoothPairedList = _pairedInterface.PairedDeviceList;
                context.ClearBluetoothPairedListAction = ClearPairedDevices;
            }
        }
    }
}
