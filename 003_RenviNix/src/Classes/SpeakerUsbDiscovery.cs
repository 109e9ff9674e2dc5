/*
 * Detects one known USB speaker and reports when it is attached or removed. StartScanning runs an
 * immediate scan and then hooks the window's message loop and registers for device notifications.
 * After that, arrival messages trigger a rescan and removal messages are checked against the
 * stored device path. At most one device is held in _currentUsbDevice. Finding or losing it raises
 * the instance events and also the static UsbDetectionEvent, which carries an arrival flag.
 * StopScanning and Dispose release the held device and remove the hook and registration.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using RenviNix.Interfaces;
using RenviNix.Utils;
using Logger.Core;

namespace RenviNix.Classes
{
    /// <summary>
    /// Carried by UsbDetectionEvent: Arrival is true when the device is found and false when it is
    /// lost.
    /// </summary>
    public class UsbDetectedEventArgs : EventArgs
    {
        public bool Arrival { get; private set; }

        public UsbDetectedEventArgs(bool deviceArrival)
        {
            Arrival = deviceArrival;
        }
    }

    public class SpeakerUsbDiscovery : ISpeakerDiscovery, IDisposable
    {
        public event deviceStateChange OnDeviceFound;
        public event deviceStateChange OnDeviceLost;

        /// <summary>
        /// Static, so one handler list is shared by every instance and is raised alongside each
        /// instance's own events.
        /// </summary>
        public static EventHandler UsbDetectionEvent; 

        /// <summary>
        /// The vendor and product IDs the scan looks for, plus the window message and event codes
        /// tested in WindowEventReceiver.
        /// </summary>
        private const int VidCompare = 0x3EB;
        private const int PidCompare = 0x2FF8;
        private const int HardwareChangeEvent = 0x219;
        private const int DeviceArrival = 0x8000;
        private const int DeviceRemoveComplete = 0x8004;
        private readonly HwndSource _windowSource;

        private readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private ISpeakerDevice _currentUsbDevice;
        /// <summary>
        /// Set by FindDeviceWGuid when a match is found. Removal messages are compared against it
        /// to decide whether the held device left.
        /// </summary>
        private string _currentDevicePath;
        private UsbNotificationController _usbNotifications;
        private bool _currentlyScanning;
        private bool _disposed;

        public SpeakerUsbDiscovery(HwndSource windowSource)
        {
            _windowSource = windowSource;
        }

        /// <summary>
        /// Takes the window handle before adding the hook, and the controller registers that handle
        /// for notifications on the given interface class.
        /// </summary>
        private void RegisterForNotification(string guid)
        {
            if (_windowSource == null)
            {
                _log.Error("WindowSource is null, unable to add notification hook");
                return;
            }

            _log.Info("Adding usb notification hook");

            var handle = _windowSource.Handle;
            _windowSource.AddHook(WindowEventReceiver);

            _usbNotifications = new UsbNotificationController(handle);
            _usbNotifications.RegisterForNotifications(new Guid(guid));
        }

        /// <summary>
        /// Dereferences _usbNotifications without a check, so both callers test it first.
        /// </summary>
        private void UnregisterForNotification()
        {
            if (_windowSource == null)
            {
                _log.Error("WindowSource is null, no notification hook to remove");
                return;
            }

            _log.Info("Removing Discovery notification hook");
            
            _usbNotifications.UnregisterForNotifications();
            _usbNotifications = null;
            _windowSource.RemoveHook(WindowEventReceiver);
        }

        /// <summary>
        /// Once a device is held, further arrivals are ignored until that device is reported lost
        /// or released.
        /// </summary>
        private void PerformUsbDeviceScan()
        {
            if (_currentUsbDevice != null)
            {
				_log.Info("Device was not added - already have device in memory");
                return;
            }

            _currentUsbDevice = FindDeviceWGuid(VidCompare, PidCompare, "A5DCBF10-6530-11D2-901F-00C04FB951ED");
            if (_currentUsbDevice != null)
            {
                _log.Info("Usb device found - and was known type");
                InvokeOnDeviceFound(_currentUsbDevice);
            }
            else
            {
                _log.Info("Usb device found - but was not a known type");
            }
        }

	    /// <summary>
	    /// The instance event fires first, then the static one with Arrival set to true.
	    /// </summary>
	    private void InvokeOnDeviceFound(ISpeakerDevice foundDevice)
	    {
		    if (OnDeviceFound != null)
		    {
			    OnDeviceFound(foundDevice);

		    }

		    if (UsbDetectionEvent != null)
		    {
				UsbDetectionEvent(this, new UsbDetectedEventArgs(true));
		    }
	    }

		private void InvokeOnDeviceLost(ISpeakerDevice lostDevice)
		{
			if (OnDeviceLost != null)
			{
				OnDeviceLost(lostDevice);
			}			
			
			if (UsbDetectionEvent != null)
			{
				UsbDetectionEvent(this, new UsbDetectedEventArgs(false));
			}
		}

		/// <summary>
		/// Event receiver for USB addition / subtraction
		/// </summary>
		private IntPtr WindowEventReceiver(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam, ref bool handled)
        {
            // Other messages and other event codes pass through without any action.
            if (msg == HardwareChangeEvent)
            {
                switch (wparam.ToInt32())
                {
                    case DeviceArrival:
                        _log.Info("OnUsbDeviceEvent:: Device has arrived");
                        Usb_DeviceAttached(lparam);
                        break;
                    case DeviceRemoveComplete:
                        _log.Info("OnUsbDeviceEvent:: Device has departed");
                        Usb_DeviceRemoved(lparam);
                        break;
                }
            }

            // Leaving handled false lets the window's normal processing and other hooks still see
            // the message.
            handled = false;
            return IntPtr.Zero;
        }

        /// <summary>
        /// We've received a notification that a USB device has arrived. If it's one we care about
        /// (one whose VID and PID matches the one we're interested in) then we'll fire an OnDeviceAdded event.
        /// </summary>
        private void Usb_DeviceAttached(IntPtr lParam)
        {
            // lParam is not inspected; any arrival causes a full rescan, which
            // PerformUsbDeviceScan skips if a device is already held.
            PerformUsbDeviceScan();
        }

        /// <summary>
        /// We've received a notification that a USB device has been removed. If it's a device we're aware of
        /// (i.e. it's a device we've picked up in DeviceArrived) we'll fire off a USBDeviceRemoved event.
        /// </summary>
        private void Usb_DeviceRemoved(IntPtr lParam)
        {
            if (_currentUsbDevice == null)
            {
				_log.Info("Device lost - Device is null");
				return;
			}

            // Only a removal whose notification data matches the stored device path counts. Other
            // devices being unplugged leave the held device in place.
            if (_usbNotifications.CheckAgainstKnownDevice(lParam, _currentDevicePath))
            {
				_log.Info("Device lost - Device is a known attached device");
				// The event is raised before Dispose so handlers still get a live device object.
				InvokeOnDeviceLost(_currentUsbDevice);
				_currentUsbDevice.Dispose();
                _currentUsbDevice = null;
            }
            else
            {
				_log.Info("Device lost - Was not a known attached device");
			}
        }

        /// <summary>
        /// Starts scanning for our devices
        /// </summary>
        public bool StartScanning()
        {
            // Returns false on a repeat call. Otherwise it returns true even if the hook could not
            // be added because the window source was null.
            if (_currentlyScanning)
            {
                _log.Info("StartScanning:: Already scanning");
                return false;
            }

            _currentlyScanning = true;
            _log.Info("Usb scanning is go");
            _log.Info("Performing a force scan");
            // Scanning before registering means a device that is already plugged in is reported
            // without waiting for a notification.
            PerformUsbDeviceScan();

            RegisterForNotification("A5DCBF10-6530-11D2-901F-00C04FB951ED");
            return true;
        }

        /// <summary>
        /// Stops scanning for the device.
        /// </summary>
        public void StopScanning(Action<ISpeakerDiscovery> stopScanningCallBack)
        {
            // When there is nothing to stop, the method returns without invoking the callback.
            if (!_currentlyScanning || _usbNotifications == null)
            {
                _log.Info("StopScanning:: Not scanning || usbNotifications is null");
                return;
            }

            _currentlyScanning = false;
            _log.Info("Usb Scanning is stop");

            if (_currentUsbDevice != null)
            {
                // The device is disposed here without raising OnDeviceLost.
                _currentUsbDevice.Dispose();
                _currentUsbDevice = null;
            }

            UnregisterForNotification();

            stopScanningCallBack(this);
        }
        
        public void CreateTestDevice()
        {
            
        }


		protected ISpeakerDevice FindDeviceWGuid(int nVid, int nPid, string pGuid)
        {
            Guid gGuid = new Guid(pGuid);
            // Lowercase, zero-padded hex compared ordinally, so 0x1A and 0xB00 give
            // "vid_001a&pid_0b00", which must appear exactly in the interface path.
            string testString = string.Format("vid_{0:x4}&pid_{1:x4}", nVid, nPid);
            _log.InfoFormat("Searching for : {0}",testString);

            IntPtr hInfoSet = NativeMethods.SetupDiGetClassDevs(ref gGuid, IntPtr.Zero, IntPtr.Zero, 0x12);
            try
            {
                int nInterface = 0;
                NativeMethods.SP_DEVICE_INTERFACE_DATA oInterface;

                oInterface = new NativeMethods.SP_DEVICE_INTERFACE_DATA();
                oInterface.Size = Marshal.SizeOf(oInterface);

                // Interfaces are enumerated by index until the enumeration call returns false. The
                // first path containing the ID string wins.
                while (NativeMethods.SetupDiEnumDeviceInterfaces(hInfoSet, IntPtr.Zero, ref gGuid, nInterface, ref oInterface))
                {
                    string devName = GetDevicePath(hInfoSet, ref oInterface);
                    if (!string.IsNullOrEmpty(devName) && devName.IndexOf(testString, StringComparison.Ordinal) >= 0)
                    {
                        _log.InfoFormat("Found : {0}", devName);
                        // Stored as a side effect so that Usb_DeviceRemoved can later match the
                        // removal notification against this path.
                        _currentDevicePath = devName;

                        SpeakerUsbDevice tempDevice = new SpeakerUsbDevice
                        {
                            DevicePath = _currentDevicePath,
                            Vid = nVid.ToString("X"),
                            Pid = nPid.ToString("X"),
                        };

                        tempDevice.GetRevision();

                        return tempDevice;
                    }

                    nInterface++;
                }
            }
            finally
            {
				// Runs on both the early return and the fall-through, so the device information
				// set is always freed.
				NativeMethods.SetupDiDestroyDeviceInfoList(hInfoSet);
            }

            return null;
        }

		/// <summary>
		/// Does the same search as FindDeviceWGuid with the fixed interface class, but writes no
		/// log and leaves no instance state.
		/// </summary>
		internal static SpeakerUsbDevice FindUsbDevice(int nVid, int nPid)
		{
			var gGuid = new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED");
			string testString = string.Format("vid_{0:x4}&pid_{1:x4}", nVid, nPid);
			
			IntPtr hInfoSet = NativeMethods.SetupDiGetClassDevs(ref gGuid, IntPtr.Zero, IntPtr.Zero, 0x12);
			try
			{
				int nInterface = 0;
				NativeMethods.SP_DEVICE_INTERFACE_DATA oInterface;

				oInterface = new NativeMethods.SP_DEVICE_INTERFACE_DATA();
				oInterface.Size = Marshal.SizeOf(oInterface);

				while (NativeMethods.SetupDiEnumDeviceInterfaces(hInfoSet, IntPtr.Zero, ref gGuid, nInterface, ref oInterface))
				{
					string devPath = GetDevicePath(hInfoSet, ref oInterface);
					if (!string.IsNullOrEmpty(devPath) && devPath.IndexOf(testString, StringComparison.Ordinal) >= 0)
                    {
						var device = new SpeakerUsbDevice
						{
							DevicePath = devPath,
							Vid = nVid.ToString("X"),
							Pid = nPid.ToString("X"),
						};

						device.GetRevision();

						return device;
					}

					nInterface++;
				}
			}
			finally
			{
				//SetupDiDestroyDeviceInfoList destroys a device information set and frees all associated memory.
				NativeMethods.SetupDiDestroyDeviceInfoList(hInfoSet);
			}

			return null;
        }

        /// <summary>
        /// Uses the two-call pattern. The first call passes no buffer and only reports the required
        /// size. The second call fills the detail struct. Returns null if the first call
        /// unexpectedly succeeds or the second one fails.
        /// </summary>
        private static string GetDevicePath(IntPtr hInfoSet, ref NativeMethods.SP_DEVICE_INTERFACE_DATA oInterface)
        {
            uint nRequiredSize = 0;
			// Reading the required size into nReqBufSize variable for which has null entries in last 2 arguments of 
			//[SetupDiGetDeviceInterfaceDetail]
            if (!NativeMethods.SetupDiGetDeviceInterfaceDetail(hInfoSet, ref oInterface, IntPtr.Zero, 0, ref nRequiredSize, IntPtr.Zero))
            {
				var deviceInterfaceDetailData = new NativeMethods.DeviceInterfaceDetailData();

				// The struct's Size field is set to 8 in a 64-bit process and 5 otherwise.
				deviceInterfaceDetailData.Size = IntPtr.Size == 8 ? 8 : 5;

                if (NativeMethods.SetupDiGetDeviceInterfaceDetail(hInfoSet,
                    ref oInterface, ref deviceInterfaceDetailData, nRequiredSize, ref nRequiredSize, IntPtr.Zero))
                {
                    return deviceInterfaceDetailData.DevicePath;
                }
            }
            return null;
        }

        private void Dispose(bool disposing)
        {
            // _disposed makes repeated calls do nothing. Nothing happens when disposing is false.
            if (disposing && !_disposed)
            {
                if (_usbNotifications != null)
                {
                    UnregisterForNotification();
                }

                if (_currentUsbDevice != null)
                {
                    _currentUsbDevice.Dispose();
                    _currentUsbDevice = null;
                }

                _disposed = true;
            }
        }

        ~SpeakerUsbDiscovery()
        {
            // Passes true as well, so the same teardown runs at finalization if Dispose was never
            // called.
            Dispose(true);
        }

        public void Dispose()
        {
            Dispose(true);
            // Suppressing finalization keeps the finalizer from repeating the teardown after an
            // explicit Dispose.
            GC.SuppressFinalize(this);
        }
    }
}
