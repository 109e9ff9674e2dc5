/*
 * Watches Windows for HID devices with vendor 19B5 and product 000B or 000C, and turns each one
 * into a set of device interfaces that listeners are told about. StartInterfaceDiscovery hooks a
 * window and registers for device-change messages; StopInterfaceDiscovery undoes both. An arrival
 * message, or ForceRescan, runs a background scan that returns the first matching path not yet
 * registered. ConfirmDeviceFound then opens a handle and, by product id and the mode the device
 * reports, registers a firmware set or an info set, or sends mode commands instead. Registered
 * sets live in one dictionary keyed by device identifier, and a removal message is matched to a
 * set by path so it can be cleaned up and announced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using DeviceLibrary.Common;
using DeviceLibrary.Core;
using DeviceLibrary.Core.CustomEventArgs;
using DeviceLibrary.Core.DeviceInterfaces;
using DeviceLibrary.Win.DeviceInterfaces;
using DeviceLibrary.Win.Hid;
using Logger.Core;

namespace DeviceLibrary.Win.DeviceInterfaceDiscoverer
{
    public class HidDeviceInterfaceDiscoverer : IDeviceInterfaceDiscoverer
    {
        /// <summary>
        /// Window whose message hook receives WM_DEVICECHANGE and whose handle
        /// RegisterDeviceNotification sends those messages to.
        /// </summary>
        private readonly IHwnd _windowSource;
        /// <summary>
        /// Registered interface sets per physical device, added by CreateFirmwareHid or
        /// CreateInfoHid and removed by ConfirmDeviceLost; IsPathKnown and IsLostDeviceKnown search
        /// the values by device path.
        /// </summary>
        private readonly Dictionary<IDeviceIdentifier, List<IDeviceInterface>> _hidDeviceInterfaces;
        private readonly IHidInteraction _hid;
        private readonly IDeviceInterfaceFactory _interfaceFactory;
        /// <summary>
        /// Paths reported by an eject interface; the next arrival at such a path is skipped once
        /// and the path is dropped, so a later arrival there is handled normally.
        /// </summary>
        private readonly List<string> _ejectedDevices;

        /// <summary>
        /// Command strings passed unchanged to the HID layer to query the mode, switch modes or
        /// read the firmware version.
        /// </summary>
        private const string GetMode = "bt1_get_mode";
        private const string ServMode = "bt1_serv_mode";
        private const string LimboMode = "bt1_limbo_mode";
        private const string GetFirmware = "bt1_get_version";
        /// <summary>
        /// The same class guid filters the change notifications and drives the SetupDi enumeration,
        /// so both cover the same interfaces.
        /// </summary>
        private const string HidGuid = "4D1E55B2-F16F-11CF-88CB-001111000030";
        /// <summary>
        /// _lock makes the duplicate check and the add in the Create methods one step, so two scans
        /// of one device cannot both register it.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// _modifyLock is taken around dictionary reads and writes that use it, and never held
        /// while _lock is taken.
        /// </summary>
        private readonly object _modifyLock = new object();
        /// <summary>
        /// Kept so StopInterfaceDiscovery can unregister the same notification.
        /// </summary>
        private IntPtr _notificationHandle;
        private readonly int[] Pids = {0x0B, 0x0C};

        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// When false, the mode paths in ConfirmDeviceFound only log and send no commands; the
        /// constructor sets it true.
        /// </summary>
        public bool AllowAutomaticModeSwitch { get; set; }

        public event EventHandler<InterfaceFoundEventArgs> DidDiscoverDeviceInterface;
        public event EventHandler<InterfaceLostEventArgs> DidLoseDeviceInterface;
        public event EventHandler DiscovererRequestedModeSwitch;

        public HidDeviceInterfaceDiscoverer(IHidInteraction hid, IHwnd hwndWrapper, IDeviceInterfaceFactory interfaceFactory)
        {
            _hid = hid;
            _windowSource = hwndWrapper;
            _interfaceFactory = interfaceFactory;
            _hidDeviceInterfaces = new Dictionary<IDeviceIdentifier, List<IDeviceInterface>>();
            _ejectedDevices = new List<string>();
            AllowAutomaticModeSwitch = true;
        }

        /// <summary>
        /// The hook is added before registering, so no device-change message reaches the window
        /// before the receiver is in place.
        /// </summary>
        void IDeviceInterfaceDiscoverer.StartInterfaceDiscovery()
        {
            Logger.Info("Starting interface discovery");
            _windowSource.AddHook(WindowEventReceiver);
            var devBroadcastDeviceinterface = new NativeMethods.DevBroadcastDeviceinterface
            {
                DeviceType = NativeMethods.DbtDevtypDeviceinterface,
                Reserved = 0,
                ClassGuid = new Guid(HidGuid),
                Name = 0
            };
            // Size is filled in after the struct is built because it is measured from the struct
            // itself, and Windows reads that many bytes from the marshalled copy.
            devBroadcastDeviceinterface.Size = Marshal.SizeOf(devBroadcastDeviceinterface);
            var devBroadcastDeviceInterfacePointer = Marshal.AllocHGlobal(devBroadcastDeviceinterface.Size);
            Marshal.StructureToPtr(devBroadcastDeviceinterface, devBroadcastDeviceInterfacePointer, true);
            // A flags value of 0 asks Windows to deliver the notifications as window messages to
            // the given handle.
            _notificationHandle = NativeMethods.RegisterDeviceNotification(
                _windowSource.Handle, devBroadcastDeviceInterfacePointer, 0
                );
        }

        /// <summary>
        /// Interfaces already registered stay in the dictionary and no lost events are raised for
        /// them.
        /// </summary>
        void IDeviceInterfaceDiscoverer.StopInterfaceDiscovery()
        {
            Logger.Info("Stopping interface discovery");
            NativeMethods.UnregisterDeviceNotification(_notificationHandle);
            _windowSource.RemoveHook(WindowEventReceiver);
        }

        /// <summary>
        /// Runs on a new named thread so the caller is not blocked by enumeration and HID commands;
        /// each call handles at most one new device, as the scan stops at its first unregistered
        /// match.
        /// </summary>
        void IDeviceInterfaceDiscoverer.ForceRescan()
        {
            var thread = new Thread(() =>
            {
                Logger.Info("Forcing a rescan");
                string path;
                if (IsFoundDeviceCompatibleType(out path))
                {
                    ConfirmDeviceFound(path);
                }
            }) {Name = "Rescan thread"};
            thread.Start();
        }

        /// <summary>
        /// Arrival work is queued to the thread pool so the message loop keeps running, while a
        /// removal is handled on the window thread because its lParam is read before the handler
        /// returns.
        /// </summary>
        private void WindowEventReceiver(IntPtr hwnd, uint msg, IntPtr wparam, IntPtr lparam)
        {
            if (msg == NativeMethods.WmDevicechange)
            {
                switch (wparam.ToInt32()) 
                {
                    case NativeMethods.DbtDeviceArrival:
                        ThreadPool.QueueUserWorkItem(HidDeviceArrived);
                        break;
                    case NativeMethods.DbtDeviceRemoveComplete:
                        HidDeviceLeft(lparam);
                        break;
                }
            }
        }

        /// <summary>
        /// The arrival message is not inspected; the scan picks the first matching device that is
        /// not yet registered, so several arrivals each trigger their own scan.
        /// </summary>
        private void HidDeviceArrived(object state)
        {
            string path;
            if (IsFoundDeviceCompatibleType(out path))
            {
                ConfirmDeviceFound(path);
            }
        }

        private void HidDeviceLeft(IntPtr lParam)
        {
            IDeviceIdentifier identifier;
            if (IsLostDeviceKnown(lParam, out identifier))
            {
                ConfirmDeviceLost(identifier);
            }
        }

        /// <summary>
        /// Opens the device, skips it once if it was ejected, reads report lengths and ids, then
        /// branches on product id: 0x0C registers firmware interfaces, 0x0B is queried for its
        /// mode, and any other id does nothing.
        /// </summary>
        private void ConfirmDeviceFound(string path)
        {
            var hidHandle = _hid.CreateDeviceHandle(path);
            if (hidHandle == IntPtr.Zero)
            {
                Logger.Error("Could not create a device handle");
                return;
            }
            // The ejected check comes after the handle is opened, so a skipped path is removed
            // from the list whether or not later steps would succeed.
            if (_ejectedDevices.Contains(path))
            {
                _ejectedDevices.Remove(path);
                Logger.Info("Ejected device found, not adding");
                return;
            }
            var reports = _hid.GetReportLengths(hidHandle);
            var keys = _hid.GetVendorAndProductIds(hidHandle);
            if (keys == null || reports == null)
            {
                Logger.Error("Could not acquire the report or vendor/product ids");
                return;
            }

            // keys.Item2 is the value compared here; the report lengths' Item1 is used as the
            // input length for every command sent below.
            if (keys.Item2 == 0x0C)
            {
                CreateFirmwareHid(hidHandle, reports, path);
            } 
            else if (keys.Item2 == 0x0B)
            {
                var mode = _hid.GetDataForCommand(hidHandle, GetMode, reports.Item1, reports.Item2);
                Logger.InfoFormat("Device mode - {0}", mode);

                // Example: a mode of "Service mode" upper-cases to contain SERVICE and goes to
                // CreateInfoHid; "limbo" contains LIMBO, so ServMode may be sent, the handle is
                // closed and nothing is registered on this pass.
                if (!mode.ToUpperInvariant().Contains("SERVICE"))
                {
                    if (mode.ToUpperInvariant().Contains("LIMBO"))
                    {
                        if (AllowAutomaticModeSwitch)
                        {
                            Logger.Info("Performing mode switch");
                            _hid.SendCommand(hidHandle, ServMode, reports.Item1, 0x01);
                        }
                        else
                        {
                            Logger.Info("Mode switch is disabled");
                        }
                        NativeMethods.CloseHandle(hidHandle);
                        return;
                    }
                    var firmware = _hid.GetDataForCommand(hidHandle, GetFirmware, reports.Item1, reports.Item2);
                    Logger.InfoFormat("Firmware version - {0}", firmware);
                    // Example: firmware "5.2.0" is not empty and does not start with "6.1.", so
                    // Limbo then Serv commands are sent; "6.1.4" or an empty reply raises
                    // DiscovererRequestedModeSwitch instead.
                    if (firmware != "" && !firmware.StartsWith("6.1."))
                    {
                        if (AllowAutomaticModeSwitch)
                        {
                            Logger.Info("Performing mode switch");
                            _hid.SendCommand(hidHandle, LimboMode, reports.Item1, 0x01);
                            _hid.SendCommand(hidHandle, ServMode, reports.Item1, 0x01);
                        }
                        else
                        {
                            Logger.Info("Mode switch is disabled");
                        }
                    }
                    else
                    {
                        Logger.Info("Requires manual mode switch");
                        CallDiscovererRequestedModeSwitch();
                    }
                }
                else
                {
                    CreateInfoHid(hidHandle, reports, path);
                }
            }
        }

        /// <summary>
        /// Builds a firmware set keyed only by path; the probe interface made first supplies the
        /// identifier for the duplicate check.
        /// </summary>
        private void CreateFirmwareHid(IntPtr deviceRef, Tuple<uint, uint> reports, string path)
        {
            Logger.Info("Device mode - DFU");
            var model = new HidDeviceModel
            {
                DeviceReference = deviceRef,
                InputReportLength = reports.Item1,
                OutputReportLength = reports.Item2,
                Path = path
            };
            lock (_lock)
            {
                var firmwareDevice = _interfaceFactory.Create<HidFirmwareDeviceInterface>(_hid, model);
                var id = firmwareDevice.DeviceIdentifier;

                // The duplicate check scans every key with IsEqual rather than a dictionary
                // lookup; on a match the probe interface is cleaned up and nothing is added or
                // raised.
                if (!_hidDeviceInterfaces.Any(pair => pair.Key.IsEqual(id)))
                {
                    var newInterfaces = new List<IDeviceInterface>
                    {
                        (IDeviceInterface)firmwareDevice, 
                        (IDeviceInterface)_interfaceFactory.Create<HidFirmwareModeDeviceInterface>(_hid, model),
                    };
                    // This key holds a single "path" entry built from the firmware interface's
                    // identifier.
                    var deviceId = new DeviceIdentifier(new Dictionary<string, string> { { "path", id } });
                    lock (_modifyLock)
                    {
                        _hidDeviceInterfaces.Add(deviceId, newInterfaces);
                    }
                    // The event is raised while _lock is held, so other arrivals wait until every
                    // handler returns.
                    CallDidDiscoverDeviceInterface(newInterfaces, deviceId);
                }
                else
                {
                    ((IDeviceInterface)firmwareDevice).Cleanup();
                    Logger.Warn("Old firmware device interface found");
                }
            }
        }

        /// <summary>
        /// Builds an info set; Init runs on the info and paired interfaces only after the duplicate
        /// check passes, and a duplicate probe is cleaned up instead.
        /// </summary>
        private void CreateInfoHid(IntPtr deviceRef, Tuple<uint, uint> reports, string path)
        {
            var model = new HidDeviceModel
            {
                DeviceReference = deviceRef,
                InputReportLength = reports.Item1,
                OutputReportLength = reports.Item2,
                Path = path
            };
            lock (_lock)
            {
                var infoDevice = _interfaceFactory.Create<HidInfoDeviceInterface>(_hid, model);
                // The identifier is read before Init, as the duplicate decision must come first.
                var id = ((HidInfoDeviceInterface)infoDevice).GetDeviceIdentifier();

                if (!_hidDeviceInterfaces.Any(pair => pair.Key.IsEqual(id)))
                {
                    infoDevice.Init();
                    var pairedDevice = _interfaceFactory.Create<HidPairedDeviceInterface>(_hid, model);
                    pairedDevice.Init();
                    // Subscribing here lets an ejection record its path so the next arrival at
                    // that path is ignored.
                    var ejectedDevice = _interfaceFactory.Create<HidEjectDeviceInterface>(_hid, model);
                    ((HidEjectDeviceInterface)ejectedDevice).DeviceEjected += OnDeviceEjected;
                    var newInterfaces = new List<IDeviceInterface>
                    {
                        (IDeviceInterface)infoDevice, (IDeviceInterface)pairedDevice, 
                        (IDeviceInterface)_interfaceFactory.Create<HidFirmwareModeDeviceInterface>(_hid, model),
                        (IDeviceInterface)ejectedDevice,
                    };
                    // The key has two entries: "mac" from the info interface's identifier and
                    // "path" from the location id of the device path.
                    var deviceId = new DeviceIdentifier(new Dictionary<string, string>
                    {
                        { "mac", id },
                        { "path", _hid.GetLocationId(path) }
                    });
                    lock (_modifyLock)
                    {
                        _hidDeviceInterfaces.Add(deviceId, newInterfaces);
                    }
                    CallDidDiscoverDeviceInterface(newInterfaces, deviceId);
                }
                else
                {
                    ((IDeviceInterface)infoDevice).Cleanup();
                    Logger.Warn("Old info device interface found");
                }
            }
        }

        /// <summary>
        /// The handler unsubscribes itself, so each eject interface adds its path at most once.
        /// </summary>
        private void OnDeviceEjected(object sender, DeviceEjectEventArgs e)
        {
            ((HidEjectDeviceInterface)sender).DeviceEjected -= OnDeviceEjected;
            _ejectedDevices.Add(e.Path);
        }

        /// <summary>
        /// Looks up the set under _modifyLock, cleans up every interface, closes the device handle
        /// once, and raises one lost event listing all of them.
        /// </summary>
        private void ConfirmDeviceLost(IDeviceIdentifier deviceId)
        {
            List<IDeviceInterface> inters;
            lock (_modifyLock)
            {
                // The key passed in comes from IsLostDeviceKnown, which hands back the stored key
                // instance, so this lookup finds the entry.
                if (!_hidDeviceInterfaces.TryGetValue(deviceId, out inters))
                {
                    return;
                }
            }

            if (inters != null)
            {
                var removedInterfaces = new List<IDeviceInterface>();
                var isHandleClosed = false;
                foreach (var iface in inters)
                {
                    iface.Cleanup();
                    var handle = ((IHidInterface)iface).DeviceRef;
                    // Every interface in a set was built from one model with one DeviceReference,
                    // so one successful close is enough; if CloseHandle throws, the next
                    // interface's handle is tried.
                    if (!isHandleClosed)
                    {
                        Logger.InfoFormat("Closing device handle for - {0}", deviceId);
                        try
                        {
                            NativeMethods.CloseHandle(handle);
                            isHandleClosed = true;
                        }
                        catch (Exception ex)
                        {
                            Logger.ErrorFormat("Could not close device handle - [{0}]", ex);
                        }
                    }
                    removedInterfaces.Add(iface);
                    // Removal repeats on each pass; after the first it finds nothing to remove.
                    lock (_modifyLock)
                    {
                        _hidDeviceInterfaces.Remove(deviceId);
                    }
                }
                CallDidLoseDeviceInterface(removedInterfaces, deviceId);
            }
        }

        /// <summary>
        /// Enumerates the HID devices that are present and returns the first path not already
        /// registered whose vendor and product ids match a supported device, upper-cased; it returns an empty path and false
        /// when none match.
        /// </summary>
        private bool IsFoundDeviceCompatibleType(out string devicePath)
        {
            // Starts as empty and false so a scan with no match returns exactly that.
            var found = false;
            devicePath = "";

            var hidGuid = new Guid(HidGuid);

            var hInfoSet = NativeMethods.SetupDiGetClassDevs(ref hidGuid, IntPtr.Zero, IntPtr.Zero, 
                NativeMethods.DigcfPresent | NativeMethods.DigcfDeviceinterface);
            try
            {
                var memberIndex = 0;
                var oInterface = new NativeMethods.SP_DEVICE_INTERFACE_DATA();
                oInterface.Size = Marshal.SizeOf(oInterface);

                // memberIndex steps through the interface list until SetupDiEnumDeviceInterfaces
                // returns false for the first index with no interface.
                while (NativeMethods.SetupDiEnumDeviceInterfaces(hInfoSet, IntPtr.Zero, ref hidGuid, 
                    memberIndex, ref oInterface))
                {
                    var path = GetDevicePath(hInfoSet, ref oInterface);
                    if (path != null)
                    {
                        // Both sides are upper-cased, so the vendor and product test ignores case;
                        // the returned path is upper-cased too, which IsLostDeviceKnown depends on
                        // when it compares.
                        if ((path.ToUpperInvariant().Contains("VID_19B5&PID_000B") || path.ToUpperInvariant().Contains("VID_19B5&PID_000C"))
                            && !IsPathKnown(path))
                        {
                            found = true;
                            devicePath = path.ToUpperInvariant();
                            Logger.InfoFormat("Found a supported hid device - {0}", devicePath);
                            break;
                        }
                    }
                    memberIndex++;
                }
            }
            finally
            {
                // The info set is destroyed in finally so it is released even if enumeration
                // throws.
                NativeMethods.SetupDiDestroyDeviceInfoList(hInfoSet);
            }
            return found;
        }

        /// <summary>
        /// Compares paths ignoring case and skips null lists, so an upper-cased scan path matches a
        /// stored path in any case.
        /// </summary>
        private bool IsPathKnown(string path)
        {
            lock (_modifyLock)
            {
                return _hidDeviceInterfaces.Values.Any(list => list != null && list.Any(iface =>
                    string.Equals(((IHidInterface)iface).DevicePath, path, StringComparison.OrdinalIgnoreCase)));
            }
        }

        /// <summary>
        /// Returns false without reading lParam when nothing is registered; otherwise it reads the
        /// header first and reads the full struct only when the header says it is a device
        /// interface.
        /// </summary>
        private bool IsLostDeviceKnown(IntPtr lParam, out IDeviceIdentifier deviceId)
        {
            var lost = false;
            deviceId = null;

            if (_hidDeviceInterfaces.Count == 0)
            {
                return false;
            }

            var devBroadcastDeviceinterface = new NativeMethods.DEV_BROADCAST_DEVICEINTERFACE_1();
            var devBroadcastHeader = new NativeMethods.DEV_BROADCAST_HDR();

            Marshal.PtrToStructure(lParam, devBroadcastHeader);

            if (devBroadcastHeader.dbch_devicetype == NativeMethods.DbtDevtypDeviceinterface)
            {
                // The name array is resized from the size in the header before the second read,
                // then null characters are stripped and the name is upper-cased.
                var stringSize = System.Convert.ToInt32((devBroadcastHeader.dbch_size - 32));
                Array.Resize(ref devBroadcastDeviceinterface.dbcc_name, stringSize);

                Marshal.PtrToStructure(lParam, devBroadcastDeviceinterface);

                var devicePathName = new string(devBroadcastDeviceinterface.dbcc_name, 0, stringSize);
                devicePathName = devicePathName.Replace("\0", "").ToUpperInvariant();

                // Iterates a copy of the entries; the first interface whose stored path contains
                // the broadcast name decides the identifier, and the outer loop stops on the next
                // pass.
                foreach (var keyPair in _hidDeviceInterfaces.ToList())
                {
                    if (lost)
                    {
                        break;
                    }
                    if (keyPair.Value != null)
                    {
                        foreach (var iface in keyPair.Value)
                        {
                            if (keyPair.Value != null && ((IHidInterface)iface).DevicePath.Contains(devicePathName))
                            {
                                deviceId = keyPair.Key;
                                lost = true;
                                Logger.InfoFormat("Lost a supported hid device - {0}", devicePathName);
                                break;
                            }
                        }
                    }
                }
            }
            return lost;
        }

        /// <summary>
        /// Two-call pattern: the first call with no buffer returns false and sets bufferSize, and
        /// the second fills the detail struct; if the first call succeeds or the second fails, null
        /// is returned.
        /// </summary>
        private string GetDevicePath(IntPtr hInfoSet, ref NativeMethods.SP_DEVICE_INTERFACE_DATA oInterface)
        {
            uint bufferSize = 0;
            if (!NativeMethods.SetupDiGetDeviceInterfaceDetail(hInfoSet, ref oInterface,
                IntPtr.Zero, 0, ref bufferSize, IntPtr.Zero))
            {
                // The struct's Size is 8 in a 64-bit process and 5 otherwise, as the API checks
                // this value against the process's structure layout.
                var oDetail = new NativeMethods.DeviceInterfaceDetailData
                {
                    Size = Environment.Is64BitProcess ? 8 : 5
                };

                if (NativeMethods.SetupDiGetDeviceInterfaceDetail(hInfoSet, ref oInterface, ref oDetail, 
                    bufferSize, ref bufferSize, IntPtr.Zero))
                {
                    return oDetail.DevicePath;
                }
            }
            return null;
        }

        /// <summary>
        /// Handlers run synchronously on the calling thread; with no subscribers nothing happens.
        /// </summary>
        private void CallDidDiscoverDeviceInterface(IEnumerable<IDeviceInterface> newInterfaces, IDeviceIdentifier deviceIdentifer)
        {
            if (DidDiscoverDeviceInterface != null)
                DidDiscoverDeviceInterface(this, new InterfaceFoundEventArgs(newInterfaces, deviceIdentifer));
        }

        private void CallDidLoseDeviceInterface(IEnumerable<IDeviceInterface> lostInterfaces, IDeviceIdentifier deviceIdentifier)
        {
            if (DidLoseDeviceInterface != null)
                DidLoseDeviceInterface(this, new InterfaceLostEventArgs(lostInterfaces, deviceIdentifier));
        }

        /// <summary>
        /// Raised with null event data, so handlers must not read the arguments.
        /// </summary>
        private void CallDiscovererRequestedModeSwitch()
        {
            if (DiscovererRequestedModeSwitch != null)
            {
                DiscovererRequestedModeSwitch(this, null);
            }
        }
    }
}
