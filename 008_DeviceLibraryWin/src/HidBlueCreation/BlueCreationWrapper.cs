/*
 * Loads the native bc_hid.dll matching the process bitness and exposes its exports as
 * IBlueCreationWrapper methods. The constructor picks the x86 or x64 subfolder beside the entry
 * assembly by IntPtr.Size and loads it with LoadLibrary, keeping the module handle in _loadedDll.
 * Each method resolves its export through GetDelegateOfType on first use and caches the delegate
 * in a field, so later calls skip the lookup. When the library did not load or an export is
 * missing, methods return a neutral value (false, 0, empty string, IntPtr.Zero, or -1 from Close)
 * instead of calling native code.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Logger.Core;

namespace DeviceLibrary.Win.HidBlueCreation
{
	class BlueCreationWrapper : IBlueCreationWrapper
	{
		/// <summary>
		/// Every import uses the cdecl convention, and SetLastError lets callers read the native
		/// error with Marshal.GetLastWin32Error after a call.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl, SetLastError = true)]
		private delegate bool BcHidInit(ushort vendorId, ushort productId);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl, SetLastError = true)]
		private delegate void BcHidExit();
		[UnmanagedFunctionPointer(CallingConvention.Cdecl, SetLastError = true)]
		private delegate int BcHidGetNumberOfFoundDevices();
		[UnmanagedFunctionPointer(CallingConvention.Cdecl, SetLastError = true)]
		private delegate IntPtr BcHidGetDevice(int deviceNumber);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl, SetLastError = true)]
		private delegate IntPtr BcHidOpen(string devicePath);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl, SetLastError = true)]
		private delegate int BcHidClose(IntPtr dev);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl, SetLastError = true)]
		private delegate bool BcHidSendUserReport(IntPtr dev, byte[] data, uint length);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl, SetLastError = true)]
		private delegate bool BcHidSendRawReport(IntPtr dev, string data, uint length);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl, SetLastError = true)]
		private delegate int BcHidReadTimeout(IntPtr dev, byte[] data, uint length, int milliseconds);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl, SetLastError = true)]
		private delegate bool BcHidReadPskey(IntPtr dev, uint keyNumber, byte[] data, uint length);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl, SetLastError = true)]
		private delegate bool BcHidWritePskey(IntPtr dev, uint keyNumber, byte[] data, uint length);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl, SetLastError = true)]
		private delegate void BcHidResetDevice(IntPtr dev);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl, SetLastError = true)]
		private delegate void BcHidDfuBoot(IntPtr dev);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl, SetLastError = true)]
		private delegate int BcHidWaitForUsbDevice(ushort vendorId, ushort productId, int timeout);
		/// <summary>
		/// The callback reaches native code only as a function pointer, so it stays valid only
		/// while the caller keeps the managed delegate referenced.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl, SetLastError = true)]
		private delegate int BcHidStartUsbNotification(ushort vendorId, ushort productId, UsbNotification callBack);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl, SetLastError = true)]
		private delegate int BcHidStopUsbNotification();

		public const ushort Vid = 0x19b5;
		public const ushort Pid = 0x000d;
		public const ushort DfuPid = 0x000e;
		/// <summary>
		/// Text forms of Vid with Pid and of Vid with DfuPid, for matching against device path
		/// strings.
		/// </summary>
		public const string HidPathComparer = "VID_19B5&PID_000D";
		public const string HidDfuPathComparer = "VID_19B5&PID_000E";

		private const string DllName = "bc_hid.dll";

		private static readonly ILog Logger =LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private BcHidInit _bcHidInit;
		private BcHidExit _bcHidExit;
		private BcHidGetNumberOfFoundDevices _bcHidGetNumberOfDevices;
		private BcHidGetDevice _bcHidGetDevice;
		private BcHidOpen _bcHidOpen;
		private BcHidClose _bcHidClose;
		private BcHidSendUserReport _bcHidSendUserReport;
		private BcHidSendRawReport _bcHidSendRawReport;
		private BcHidReadTimeout _bcHidReadTimeout;
		private BcHidReadPskey _bcHidReadPskey;
		private BcHidWritePskey _bcHidWritePskey;
		private BcHidResetDevice _bcHidResetDevice;
		private BcHidDfuBoot _bcHidDfuBoot;
		private BcHidWaitForUsbDevice _bcHidWaitForUsbDevice;
		private BcHidStartUsbNotification _bcHidStartUsbNotification;
		private BcHidStopUsbNotification _bcHidStopUsbNotification;

		// Empty Pointer
		private readonly IntPtr _loadedDll = IntPtr.Zero;

		/// <summary>
		/// A missing or unloadable DLL is only logged; _loadedDll then stays IntPtr.Zero and every
		/// later method returns its neutral value instead of calling native code.
		/// </summary>
		public BlueCreationWrapper()
		{
			var dllPath = "";

			var assemblyPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

			// IntPtr.Size is 4 in a 32-bit process and 8 in a 64-bit one, so a 64-bit run looks
			// for bc_hid.dll in the x64 folder beside the entry assembly.
			if (IntPtr.Size == 4)
			{
				Logger.Info("Detected running as 32bit process");

				var x86DllPath = Path.Combine(assemblyPath, "x86", DllName);
			    if (File.Exists(x86DllPath))
			    {
                    dllPath = x86DllPath;
			    }
			    else
			    {
                    Logger.WarnFormat("Detected running as 32bit process, but could not find 32bit DLL");
			    }
			}
			else if (IntPtr.Size == 8)
			{
				Logger.Info("Detected running as 64bit process");

				var x64DllPath = Path.Combine(assemblyPath, "x64", DllName);
			    if (File.Exists(x64DllPath))
			    {
                    dllPath = x64DllPath;
			    }
			    else
			    {
                    Logger.WarnFormat("Detected running as 64bit process, but could not find 64bit DLL");
			    }
			}
			else
			{
				Logger.FatalFormat("IntPtr.Size is [{0}], unknown bit type", IntPtr.Size);
			}

			// dllPath stays empty when the size is unknown or the expected file is missing, so no
			// load is attempted.
			if (!string.IsNullOrEmpty(dllPath))
			{
				_loadedDll = NativeMethods.LoadLibrary(dllPath);
				if (_loadedDll == IntPtr.Zero)
				{
					// new Win32Exception() captures the last Win32 error, so the log records why
					// LoadLibrary failed.
					Logger.ErrorFormat("Could not load assembly - {0}", new Win32Exception());
				}
			    else
			    {
                    Logger.InfoFormat("Successfully loaded assembly at [{0}]", dllPath);
			    }
			}
			else
			{
                Logger.Error("No assembly has been detected");
			}
		}

		/// <summary>
		/// Returns null, the default for a delegate type, when the library is not loaded or the
		/// export is not found, which is why callers null-check before invoking. The cast through
		/// object is needed because C# cannot convert Delegate straight to an unconstrained type
		/// parameter.
		/// </summary>
		private T GetDelegateOfType<T>(string method)
		{
			if (_loadedDll == IntPtr.Zero)
			{
				return default(T);
			}

			var addressOfFunctionToCall = NativeMethods.GetProcAddress(_loadedDll, method);
			if (addressOfFunctionToCall == IntPtr.Zero)
			{
				Logger.ErrorFormat("Could not get delegate for method [{0}] - {1}", method, new Win32Exception());
				return default(T);
			}

			return (T)(object)Marshal.GetDelegateForFunctionPointer(addressOfFunctionToCall, typeof(T));
		}

		bool IBlueCreationWrapper.Init()
		{
			if (_loadedDll == IntPtr.Zero)
			{
				return false;
			}

			// A failed lookup leaves the field null, so the export is searched again on the next
			// call.
			if (_bcHidInit == null)
			{
				_bcHidInit = GetDelegateOfType<BcHidInit>("bc_hid_init");
			}

			// Initialisation always passes the fixed Vid and Pid.
			return _bcHidInit != null && _bcHidInit(Vid, Pid);
		}

		void IBlueCreationWrapper.Exit()
		{
			if (_loadedDll == IntPtr.Zero)
			{
				return;
			}

			if (_bcHidExit == null)
			{
				_bcHidExit = GetDelegateOfType<BcHidExit>("bc_hid_exit");
			}

			if (_bcHidExit != null)
			{
				_bcHidExit();
			}
		}

		int IBlueCreationWrapper.FoundDevicesCount()
		{
			if (_loadedDll == IntPtr.Zero)
			{
				return 0;
			}

			if (_bcHidGetNumberOfDevices == null)
			{
				_bcHidGetNumberOfDevices = GetDelegateOfType<BcHidGetNumberOfFoundDevices>("bc_get_number_of_found_devices");
			}
			return _bcHidGetNumberOfDevices != null ? _bcHidGetNumberOfDevices() : 0;
		}

		string IBlueCreationWrapper.GetDevice(int deviceNumber)
		{
			if (_loadedDll == IntPtr.Zero)
			{
				return string.Empty;
			}

			if (_bcHidGetDevice == null)
			{
				_bcHidGetDevice = GetDelegateOfType<BcHidGetDevice>("bc_hid_get_device");
			}

			// A null pointer from the native call becomes an empty string, as does an unloaded
			// library or missing export; a non-null pointer is read as an ANSI string.
			return _bcHidGetDevice != null ? Marshal.PtrToStringAnsi(_bcHidGetDevice(deviceNumber)) ?? string.Empty : string.Empty;
		}

		IntPtr IBlueCreationWrapper.Open(string devicePath)
		{
			if (_loadedDll == IntPtr.Zero)
			{
				return IntPtr.Zero;
			}

			if (_bcHidOpen == null)
			{
				_bcHidOpen = GetDelegateOfType<BcHidOpen>("bc_hid_open");
			}

			return _bcHidOpen != null ? _bcHidOpen(devicePath) : IntPtr.Zero;
		}

		/// <summary>
		/// HandleProcessCorruptedStateExceptions lets the catch below also receive corrupted-state
		/// exceptions such as access violations, which the .NET Framework otherwise does not
		/// deliver to managed catch blocks.
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		int IBlueCreationWrapper.Close(IntPtr device)
		{
			if (_loadedDll == IntPtr.Zero)
			{
				return -1;
			}

			// A zero handle is treated as already closed and returns 0 without reaching native
			// code, whereas an unloaded library returns -1.
			if (device == IntPtr.Zero)
			{
				return 0;
			}

			if (_bcHidClose == null)
			{
				_bcHidClose = GetDelegateOfType<BcHidClose>("bc_hid_close");
			}

			try
			{
				return _bcHidClose != null ? _bcHidClose(device) : -1;
			}
			catch (Exception ex)
			{
				Logger.WarnFormat("Error closing handle - {0}", ex);
			}
			return -1;
		}

		bool IBlueCreationWrapper.SendReport(IntPtr device, byte[] data, uint length)
		{
			if (_loadedDll == IntPtr.Zero)
			{
				return false;
			}

			if (_bcHidSendUserReport == null)
			{
				_bcHidSendUserReport = GetDelegateOfType<BcHidSendUserReport>("bc_hid_send_user_report");
			}

			return _bcHidSendUserReport != null && _bcHidSendUserReport(device, data, length);
		}

		bool IBlueCreationWrapper.SendRawReport(IntPtr device, string data, uint length)
		{
			if (_loadedDll == IntPtr.Zero)
			{
				return false;
			}

			if (_bcHidSendRawReport == null)
			{
				_bcHidSendRawReport = GetDelegateOfType<BcHidSendRawReport>("bc_hid_send_raw_report");
			}

			return _bcHidSendRawReport != null && _bcHidSendRawReport(device, data, length);
		}

		int IBlueCreationWrapper.ReadReport(IntPtr device, byte[] data, uint length, int milliseconds)
		{
			if (_loadedDll == IntPtr.Zero)
			{
				return 0;
			}

			if (_bcHidReadTimeout == null)
			{
				_bcHidReadTimeout = GetDelegateOfType<BcHidReadTimeout>("bc_hid_read_timeout");
			}

			// Returns the native count unchanged, or 0 when the function is unavailable, so a
			// missing export looks the same as a read that returned 0.
			return _bcHidReadTimeout != null ? _bcHidReadTimeout(device, data, length, milliseconds) : 0;
		}

		bool IBlueCreationWrapper.ReadPsKey(IntPtr device, uint keyNumber, byte[] data, uint length)
		{
			if (_loadedDll == IntPtr.Zero)
			{
				return false;
			}

			if (_bcHidReadPskey == null)
			{
				_bcHidReadPskey = GetDelegateOfType<BcHidReadPskey>("bc_hid_read_pskey");
			}

			return _bcHidReadPskey != null && _bcHidReadPskey(device, keyNumber, data, length);
		}

		bool IBlueCreationWrapper.WritePskey(IntPtr device, uint keyNumber, byte[] data, uint length)
		{
			if (_loadedDll == IntPtr.Zero)
			{
				return false;
			}

			if (_bcHidWritePskey == null)
			{
				_bcHidWritePskey = GetDelegateOfType<BcHidWritePskey>("bc_hid_write_pskey");
			}

			return _bcHidWritePskey != null && _bcHidWritePskey(device, keyNumber, data, length);
		}

		void IBlueCreationWrapper.ResetDevice(IntPtr device)
		{
			if (_loadedDll == IntPtr.Zero)
			{
				return;
			}

			if (_bcHidResetDevice == null)
			{
				_bcHidResetDevice = GetDelegateOfType<BcHidResetDevice>("bc_hid_reset_device");
			}

			if (_bcHidResetDevice != null)
			{
				_bcHidResetDevice(device);
			}
		}

		void IBlueCreationWrapper.DfuBoot(IntPtr device)
		{
			if (_loadedDll == IntPtr.Zero)
			{
				return;
			}

			if (_bcHidDfuBoot == null)
			{
				_bcHidDfuBoot = GetDelegateOfType<BcHidDfuBoot>("bc_hid_dfu_boot");
			}

			if (_bcHidDfuBoot != null)
			{
				_bcHidDfuBoot(device);
			}
		}

		int IBlueCreationWrapper.WaitForUsbDevice(ushort vendorId, ushort productId, int timeout)
		{
			if (_loadedDll == IntPtr.Zero)
			{
				return 0;
			}

			if (_bcHidWaitForUsbDevice == null)
			{
				_bcHidWaitForUsbDevice = GetDelegateOfType<BcHidWaitForUsbDevice>("bc_hid_wait_for_usb_device");
			}

			// Unlike StartUsbNotifications, this uses the vendor and product ids supplied by the
			// caller, so it can wait for the DfuPid device as well.
			return _bcHidWaitForUsbDevice != null ? _bcHidWaitForUsbDevice(vendorId, productId, timeout) : 0;
		}

		int IBlueCreationWrapper.StartUsbNotifications(UsbNotification notificationCallback)
		{
			if (_loadedDll == IntPtr.Zero)
			{
				return 0;
			}

			if (_bcHidStartUsbNotification == null)
			{
				_bcHidStartUsbNotification = GetDelegateOfType<BcHidStartUsbNotification>("bc_hid_start_usb_notification");
			}

			// Notifications are always requested for the fixed Vid and Pid, never DfuPid.
			return _bcHidStartUsbNotification != null ? _bcHidStartUsbNotification(Vid, Pid, notificationCallback) : 0;
		}

		int IBlueCreationWrapper.StopUsbNotifications()
		{
			if (_loadedDll == IntPtr.Zero)
			{
				return 0;
			}

			if (_bcHidStopUsbNotification == null)
			{
				_bcHidStopUsbNotification = GetDelegateOfType<BcHidStopUsbNotification>("bc_hid_stop_usb_notification");
			}

			return _bcHidStopUsbNotification != null ? _bcHidStopUsbNotification() : 0;
		}
	}
}
