/*
 * Watches Windows device-change notifications for one HID interface class and turns matching
 * devices into device interfaces announced through events. StartInterfaceDiscovery initialises the
 * wrapper, hooks the window's messages and registers that window for notifications.
 * WindowEventReceiver filters WM_DEVICECHANGE messages by path and hands each arrival or removal
 * to a background task, which probes the device with an open and close and then builds or tears
 * down its interfaces. Known devices sit in a dictionary guarded by _sync. ForceRescan walks the
 * present devices with SetupDi calls and feeds the first one that opens into the same creation
 * path. Paths with the PID_000E string get a firmware interface; other matching paths get an info
 * interface.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using DeviceLibrary.Core;
using DeviceLibrary.Core.CustomEventArgs;
using DeviceLibrary.Win.Hid;
using DeviceLibrary.Win.HidBlueCreation;
using DeviceLibrary.Core.DeviceInterfaces;
using DeviceLibrary.Common;
using DeviceLibrary.Win.DeviceInterfaces;
using Logger.Core;

namespace DeviceLibrary.Win.DeviceInterfaceDiscoverer
{
    public class BlueCreationDeviceInterfaceDiscoverer : IDeviceInterfaceDiscoverer
    {
        /// <summary>
        /// Class GUID used both for notification registration and for the SetupDi enumeration in
        /// ForceRescanDevice, so both discovery routes look at the same device class.
        /// </summary>
        private const string HidGuid = "4D1E55B2-F16F-11CF-88CB-001111000030";

        private static readonly ILog Logger = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Set only after Start succeeds and cleared by Stop. It makes repeated Start and Stop
        /// calls no-ops and makes ForceRescan do nothing while stopped; it is not guarded by _sync.
        /// </summary>
        private bool _scanning;
        /// <summary>
        /// Guards _bcDeviceInterfaces, which is read and changed from the background tasks started
        /// for notifications and rescans.
        /// </summary>
        private readonly object _sync = new object();

        /// <summary>
        /// Maps each known device's identifier (originPath, path and, for info devices, mac
        /// entries) to the interfaces created for it. Lookups scan the keys with IsEqual instead of
        /// using dictionary hashing, so the key's own equality is not what matches notifications.
        /// </summary>
        private readonly Dictionary<IDeviceIdentifier, List<IDeviceInterface>> _bcDeviceInterfaces;

        private readonly IBlueCreationWrapper _blueCreationWrapper;
        private readonly IHwnd _windowWrapper;
        private readonly IDeviceInterfaceFactory _interfaceFactory;
        /// <summary>
        /// Handle from RegisterDeviceNotification, kept so Stop can unregister the same
        /// registration.
        /// </summary>
        private IntPtr _notificationHandle;

        public BlueCreationDeviceInterfaceDiscoverer(IBlueCreationWrapper wrapper, IHwnd windowWrapper, IDeviceInterfaceFactory interfaceFactory)
        {
            _blueCreationWrapper = wrapper;
            _windowWrapper = windowWrapper;
            _interfaceFactory = interfaceFactory;
            _bcDeviceInterfaces = new Dictionary<IDeviceIdentifier, List<IDeviceInterface>>();
        }

        public event EventHandler<InterfaceFoundEventArgs> DidDiscoverDeviceInterface;
        public event EventHandler<InterfaceLostEventArgs> DidLoseDeviceInterface;

        /// <summary>
        /// The wrapper must initialise first; if Init fails nothing is hooked or registered and
        /// _scanning stays false, so a later Start tries again. The hook is added before
        /// registering, so the window already handles WM_DEVICECHANGE when notifications begin.
        /// </summary>
        void IDeviceInterfaceDiscoverer.StartInterfaceDiscovery()
        {
            if (_scanning)
            {
                return;
            }

            Logger.Info("Starting interface discovery");

            if (!_blueCreationWrapper.Init())
            {
                Logger.Error("Failed to initialize the BlueCreation discovery");
                return;
            }

            _windowWrapper.AddHook(WindowEventReceiver);

            // The device-interface type plus class GUID restricts the notifications to interfaces
            // of this one class.
            var devInterfaceNotification = new NativeMethods.DevBroadcastDeviceinterface
            {
                DeviceType = NativeMethods.DbtDevtypDeviceinterface,
                Reserved = 0,
                ClassGuid = new Guid(HidGuid),
                Name = 0
            };

            // The size field has to hold the marshalled size of the struct before it is copied
            // out, because the registration call reads it from the unmanaged copy.
            devInterfaceNotification.Size = Marshal.SizeOf(devInterfaceNotification);

            var ptrDevInterfaceNotification = Marshal.AllocHGlobal(devInterfaceNotification.Size);
            Marshal.StructureToPtr(devInterfaceNotification, ptrDevInterfaceNotification, true);

            // DeviceNotifyWindowHandle tells Windows the recipient is a window handle, so
            // notifications arrive as WM_DEVICECHANGE messages to the hooked window.
            _notificationHandle = NativeMethods.RegisterDeviceNotification(_windowWrapper.Handle, ptrDevInterfaceNotification, NativeMethods.DeviceNotifyWindowHandle);

            _scanning = true;
        }

        /// <summary>
        /// Undoes Start in its own order: wrapper exit, notification unregistration, then hook
        /// removal. Devices already in the dictionary are left as they are and no lost events are
        /// raised.
        /// </summary>
        void IDeviceInterfaceDiscoverer.StopInterfaceDiscovery()
        {
            if (!_scanning)
            {
                return;
            }

            Logger.Info("Stopping interface discovery");
            _blueCreationWrapper.Exit();
            NativeMethods.UnregisterDeviceNotification(_notificationHandle);
            _windowWrapper.RemoveHook(WindowEventReceiver);

            _scanning = false;
        }

        /// <summary>
        /// The scan runs on a background task so the caller returns at once. Only the first device
        /// that opens is reported; an empty result reports nothing. A device that is already known
        /// is filtered out later by the create methods, which clean up the duplicate and raise no
        /// event.
        /// </summary>
        void IDeviceInterfaceDiscoverer.ForceRescan()
        {
            if (!_scanning)
            {
                return;
            }

            Logger.Info("Forcing a rescan");

            TaskEx.Run(() =>
            {
                var validPath = ForceRescanDevice();
                if (!String.IsNullOrEmpty(validPath))
                {
                    Logger.Info("Device found during force scan");
                    ConfirmDeviceFound(validPath);
                }
            });
        }

        /// <summary>
        /// Runs on a background task for each accepted WM_DEVICECHANGE. An arrival counts only if
        /// the wrapper can open a handle, which is closed again at once, because the open is used
        /// only as a reachability check. Every other status, which here means disconnected, goes to
        /// ConfirmDeviceLost.
        /// </summary>
        private void DeviceNotification(string devicePath, UsbDeviceNotification connectionStatus)
        {
            if (String.IsNullOrEmpty(devicePath))
            {
                Logger.Warn("Got device notification, but devicePath was empty");
                return;
            }

            Logger.InfoFormat("Device notification - [{0}]", connectionStatus);
            switch (connectionStatus)
            {
                case UsbDeviceNotification.UsbDeviceConnected:
                    var deviceHandle = _blueCreationWrapper.Open(devicePath);
                    if (deviceHandle == IntPtr.Zero)
                    {
                        Logger.Warn("Could not create a device handle to discovered device");
                        return;
                    }

                    _blueCreationWrapper.Close(deviceHandle);
                    
                    ConfirmDeviceFound(devicePath);
                    break;

                default:
                    ConfirmDeviceLost(devicePath);
                    break;
            }
        }

        /// <summary>
        /// Paths from both sources are upper-cased before they arrive here, so this case-sensitive
        /// Contains matches. Paths with the PID_000E string get a firmware interface; all others
        /// get an info interface, and in practice these are the PID_000D paths let through by the
        /// filters.
        /// </summary>
        private void ConfirmDeviceFound(string path)
        {
            if (path.Contains("VID_19B5&PID_000E"))
            {
                CreateDfuDeviceInterfaces(path);
            }
            else
            {
                CreateDeviceInterfaces(path);
            }
        }

        /// <summary>
        /// The interface is created outside the lock and is checked against the known identifiers
        /// only inside it, so two overlapping arrivals for one device add it once. A duplicate is
        /// cleaned up without Init and raises no event.
        /// </summary>
        private void CreateDeviceInterfaces(string path)
        {
            var hidInteraction = new BlueCreationInteraction(_blueCreationWrapper);

            var newInfoInterface = _interfaceFactory.Create<BlueCreationDeviceInterface>(path, hidInteraction);
            
            var devIdentifier = newInfoInterface.DeviceIdentifier;

            lock (_sync)
            {
                // see if we already have a device with the same identifier
                if (!_bcDeviceInterfaces.Any(pair => pair.Key.IsEqual(devIdentifier)))
                {
                    // hook up to get callbacks on disconnect
                    newInfoInterface.Init();

                    var newInterfaces = new List<IDeviceInterface>
                    {
                        (IDeviceInterface)newInfoInterface
                    };

                    // The stored key keeps the notification path as originPath, the interface's
                    // own identifier as path, and its MAC address. ConfirmDeviceLost later matches
                    // a removal path against this key.
                    var thisIdentifier = new DeviceIdentifier(new Dictionary<String, String>
                    {
                        {"originPath", path},
                        {"path", devIdentifier},
                        {"mac", ((IInfoDeviceInterface)newInfoInterface).MacAddress}
                    });

                    _bcDeviceInterfaces.Add(thisIdentifier, newInterfaces);

                    // The event is raised while _sync is held, so handlers run under the lock and
                    // on the background thread that handled the arrival.
                    CallDidDiscoverDeviceInterface(newInterfaces, thisIdentifier);
                }
                else
                {
                    // we already know about this device, so just cleanup and leave
                    ((IDeviceInterface)newInfoInterface).Cleanup();
                    Logger.Warn("Old info device interface found");
                }
            }
        }

        /// <summary>
        /// Mirrors CreateDeviceInterfaces for the firmware interface type, with the same duplicate
        /// check and cleanup. Its identifier has no mac entry.
        /// </summary>
        private void CreateDfuDeviceInterfaces(string path)
        {
            var hidInteraction = new BlueCreationInteraction(_blueCreationWrapper);

            var newBulkInterface = _interfaceFactory.Create<BlueCreationFirmwareDeviceInterface>(path, hidInteraction);
            
            var devIdentifier = newBulkInterface.DeviceIdentifier;

            lock (_sync)
            {
                // see if we already have a device with the same identifier
                if (!_bcDeviceInterfaces.Any(pair => pair.Key.IsEqual(devIdentifier)))
                {
                    // hook up to get callbacks on disconnect
                    newBulkInterface.Init();
                    
                    var newInterfaces = new List<IDeviceInterface>
                    {
                        (IDeviceInterface)newBulkInterface
                    };

                    var thisIdentifier = new DeviceIdentifier(new Dictionary<String, String>
                    {
                        { "originPath", path },
                        { "path", devIdentifier }
                    });

                    _bcDeviceInterfaces.Add(thisIdentifier, newInterfaces);

                    CallDidDiscoverDeviceInterface(newInterfaces, thisIdentifier);
                }
                else
                {
                    // we already know about this device, so just cleanup and leave
                    ((IDeviceInterface)newBulkInterface).Cleanup();
                    Logger.Warn("Old info device interface found");
                }
            }
        }

        /// <summary>
        /// The first key whose IsEqual accepts the removal path is taken. Each of its interfaces is
        /// cleaned up and added to a new list before the entry is removed, and the event receives
        /// that new list. A path matching no key changes nothing and raises no event.
        /// </summary>
        private void ConfirmDeviceLost(string path)
        {
            List<IDeviceInterface> lostInterfaces = null;
            IDeviceIdentifier lostDevice = null;
            lock (_sync)
            {
                foreach (var pair in _bcDeviceInterfaces.Where(item => item.Key.IsEqual(path)))
                {
                    lostDevice = pair.Key;
                    lostInterfaces = pair.Value;
                    break;
                }

                if ((lostDevice != null) && (lostInterfaces != null))
                {
                    var lostInterfacesCopy = new List<IDeviceInterface>();
                    foreach (var lostInterface in lostInterfaces)
                    {
                        lostInterface.Cleanup();
                        lostInterfacesCopy.Add(lostInterface);
                    }

                    _bcDeviceInterfaces.Remove(lostDevice);

                    CallDidLoseDeviceInterface(lostInterfacesCopy, lostDevice);
                }
            }
        }

        /// <summary>
        /// Called for every message the hooked window receives. Only WM_DEVICECHANGE with a
        /// non-empty path containing one of the two product strings goes on. Arrival and
        /// remove-complete each start a background task, so the message thread is not held up while
        /// the device is opened.
        /// </summary>
        private void WindowEventReceiver(IntPtr hwnd, uint msg, IntPtr wparam, IntPtr lparam)
        {
            if (msg != NativeMethods.WmDevicechange)
            {
                return;
            }

            var deviceNotificationPath = GetNotifiedDevicePath(lparam);
            
            if (String.IsNullOrEmpty(deviceNotificationPath))
            {
                return;
            }

            // only kick off if contains the product id
            if (!(deviceNotificationPath.Contains("VID_19B5&PID_000E") || deviceNotificationPath.Contains("VID_19B5&PID_000D")))
            {
                return;
            }

            // For WM_DEVICECHANGE, wparam carries the event code; codes other than arrival and
            // remove-complete are ignored.
            var notificationId = wparam.ToInt32();
            switch (notificationId)
            {
                case NativeMethods.DbtDeviceArrival:
                    TaskEx.Run(() => // don't block
                    {
                        DeviceNotification(deviceNotificationPath, UsbDeviceNotification.UsbDeviceConnected);
                    });
                    break;
                case NativeMethods.DbtDeviceRemoveComplete:
                    TaskEx.Run(() => // don't block
                    {
                        DeviceNotification(deviceNotificationPath, UsbDeviceNotification.UsbDeviceDisconnected);
                    });
                    break;
            }
        }

        /// <summary>
        /// The header is read first to find the broadcast type. Other types return an empty string,
        /// which the caller drops. For device-interface broadcasts the name buffer is resized to
        /// dbch_size minus 32 characters before the full struct is read: dbch_size 132 gives a
        /// 100-character buffer. Null characters are stripped and the result is upper-cased.
        /// </summary>
        private string GetNotifiedDevicePath(IntPtr lparam)
        {
            var devicePath = "";
            var deviceBroadcastDeviceInterface = new NativeMethods.DEV_BROADCAST_DEVICEINTERFACE_1();
            var deviceBroadcastHeader = new NativeMethods.DEV_BROADCAST_HDR();

            Marshal.PtrToStructure(lparam, deviceBroadcastHeader);
            if (deviceBroadcastHeader.dbch_devicetype == NativeMethods.DbtDevtypDeviceinterface)
            {
                var stringSize = Convert.ToInt32(deviceBroadcastHeader.dbch_size - 32);
                Array.Resize(ref deviceBroadcastDeviceInterface.dbcc_name, stringSize);
                
                Marshal.PtrToStructure(lparam, deviceBroadcastDeviceInterface);

                var thisPath = new string(deviceBroadcastDeviceInterface.dbcc_name, 0, stringSize);
                devicePath = thisPath.Replace("\0", "").ToUpperInvariant();
            }

            return devicePath;
        }

        /// <summary>
        /// Enumerates present interfaces of the HID class by raising memberIndex until
        /// SetupDiEnumDeviceInterfaces returns false. Each path with one of the two product strings
        /// is tried with Open. The first one that opens is returned upper-cased and its handle
        /// closed. Returns an empty string if none opens. The finally block frees the info set even
        /// if a call throws.
        /// </summary>
        private string ForceRescanDevice()
        {
            var validPath = "";

            // Get the device interface details for any device meeting class guid and present specification
            var myGuid = new Guid(HidGuid);
            const NativeMethods.DIGCF diFlags = NativeMethods.DIGCF.Deviceinterface | NativeMethods.DIGCF.Present;
            
            var deviceInfoSet = NativeMethods.SetupDiGetClassDevs(ref myGuid, IntPtr.Zero, IntPtr.Zero, (uint)diFlags);
            try
            {
                uint memberIndex = 0;
                NativeMethods.SP_DEVICE_INTERFACE_DATA oInterface;
                oInterface = new NativeMethods.SP_DEVICE_INTERFACE_DATA();
                // The Size field has to be set before SetupDiEnumDeviceInterfaces fills the
                // struct, and the same instance is reused for every index.
                oInterface.Size = Marshal.SizeOf(oInterface);
                
                while (NativeMethods.SetupDiEnumDeviceInterfaces(deviceInfoSet, IntPtr.Zero, ref myGuid, memberIndex, ref oInterface))
                {
                    var stringPath = GetDevicePath(deviceInfoSet, ref oInterface);

                    if (stringPath != null)
                    {
                        var upperPath = stringPath.ToUpperInvariant();
                        if (upperPath.Contains("VID_19B5&PID_000E") || upperPath.Contains("VID_19B5&PID_000D"))
                        {
                            var upperCaseDevicePath = upperPath.ToUpperInvariant();
                            var deviceHandle = _blueCreationWrapper.Open(upperCaseDevicePath);
                            
                            // check if valid
                            if (deviceHandle != IntPtr.Zero)
                            {
                                Logger.InfoFormat("Found a supported hid device - {0}", upperCaseDevicePath);

                                validPath = upperCaseDevicePath;

                                _blueCreationWrapper.Close(deviceHandle);
                                break;
                            }
                        }
                    }

                    memberIndex++;
                }
            }
            finally
            {
                NativeMethods.SetupDiDestroyDeviceInfoList(deviceInfoSet);
            }

            return validPath;
        }

        // Given a device interface, return an absolute path to the device
        private string GetDevicePath(IntPtr hInfoSet, ref NativeMethods.SP_DEVICE_INTERFACE_DATA oInterface)
        {
            // The first call passes no buffer; it is expected to fail and to store the needed size
            // in bufferSize. A first call that succeeds leaves no path and returns null.
            uint bufferSize = 0;
            
            // get buffer size
            var buff = NativeMethods.SetupDiGetDeviceInterfaceDetail(hInfoSet, ref oInterface, IntPtr.Zero, 0, ref bufferSize, IntPtr.Zero);
            
            if (!buff)
            {
                // set the size manually cause of the discrepancies between a 32 bit and 64 bit process.
                var oDetail = new NativeMethods.DeviceInterfaceDetailData { Size = Environment.Is64BitProcess ? 8 : 5 };
                
                // get the actual buffer
                buff = NativeMethods.SetupDiGetDeviceInterfaceDetail(hInfoSet, ref oInterface, ref oDetail, bufferSize, ref bufferSize, IntPtr.Zero);
                if (buff)
                {
                    return oDetail.DevicePath;
                }
            }

            return null;
        }
        
        /// <summary>
        /// Handlers run synchronously on the calling thread, which is a background task for both
        /// the notification path and the rescan path.
        /// </summary>
        private void CallDidDiscoverDeviceInterface(IEnumerable<IDeviceInterface> newInterfaces, IDeviceIdentifier deviceIdentifer)
        {
            if (DidDiscoverDeviceInterface != null)
            {
                DidDiscoverDeviceInterface(this, new InterfaceFoundEventArgs(newInterfaces, deviceIdentifer));
            }
        }

        private void CallDidLoseDeviceInterface(IEnumerable<IDeviceInterface> lostInterfaces, IDeviceIdentifier deviceIdentifier)
        {
            if (DidLoseDeviceInterface != null)
            {
                DidLoseDeviceInterface(this, new InterfaceLostEventArgs(lostInterfaces, deviceIdentifier));
            }
        }
    }
}
