/*
 * Platform-invoke signatures and constants for Windows device handling: user32 registration for
 * device-change messages, setupapi enumeration of device interfaces and their paths, kernel32
 * CreateFile and CloseHandle, and WinUsb_Initialize. The nested types fix the memory layout the
 * native calls read and write. UsbNotificationController builds DevBroadcastDeviceinterface for
 * registration and reads DEV_BROADCAST_HDR and DEV_BROADCAST_DEVICEINTERFACE_1 from notifications.
 * Every import sets SetLastError, so callers can read the Win32 error after a failure, e.g.
 * through new Win32Exception().
 */
using System;
using System.Runtime.InteropServices;

namespace RenviNix.Utils
{
    /// <summary>
    ///     General native methods declarations for this solution.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// lpInterface points to an unmanaged DevBroadcastDeviceinterface filter; nFlags 0 means
        /// hwnd is a window that then receives WM_DEVICECHANGE.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint = "RegisterDeviceNotification")]
        internal static extern IntPtr RegisterDeviceNotification(IntPtr hwnd, IntPtr lpInterface, int nFlags);

        [DllImport("user32.dll", SetLastError = true, EntryPoint = "UnregisterDeviceNotification")]
        internal static extern bool UnregisterDeviceNotification(IntPtr hHandle);

        [DllImport("setupapi.dll", SetLastError = true, EntryPoint = "SetupDiGetClassDevs")]
        internal static extern IntPtr SetupDiGetClassDevs(ref Guid gClass, IntPtr strEnumerator, IntPtr hParent, int nFlags);

        [DllImport("setupapi.dll", SetLastError = true, EntryPoint = "SetupDiDestroyDeviceInfoList")]
        internal static extern int SetupDiDestroyDeviceInfoList(IntPtr lpInfoSet);

        /// <summary>
        /// nIndex counts up from 0 on repeated calls until the function returns false;
        /// oInterfaceData.Size has to hold the structure's marshalled size before each call.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true, EntryPoint = "SetupDiEnumDeviceInterfaces")]
        internal static extern bool SetupDiEnumDeviceInterfaces(IntPtr lpDeviceInfoSet, IntPtr nDeviceInfoData, ref Guid gClass, int nIndex, ref SP_DEVICE_INTERFACE_DATA oInterfaceData);

        [DllImport("setupapi.dll", SetLastError = true, EntryPoint = "SetupDiGetDeviceInterfaceDetail")]
        internal static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr lpDeviceInfoSet, ref SP_DEVICE_INTERFACE_DATA oInterfaceData, ref DeviceInterfaceDetailData
            oDetailData, uint nDeviceInterfaceDetailDataSize, ref uint nRequiredSize, IntPtr lpDeviceInfoData);

        /// <summary>
        /// The IntPtr overload lets a caller pass IntPtr.Zero with size 0 to learn nRequiredSize,
        /// before calling the DeviceInterfaceDetailData overload.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true, EntryPoint = "SetupDiGetDeviceInterfaceDetail")]
        internal static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr lpDeviceInfoSet, ref SP_DEVICE_INTERFACE_DATA oInterfaceData, IntPtr lpDeviceInterfaceDetailData, uint nDeviceInterfaceDetailDataSize, ref uint nRequiredSize, IntPtr lpDeviceInfoData);

        /// <summary>
        /// The name is marshalled as ANSI, and with the default character set the runtime binds to
        /// the CreateFileA entry point.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "CreateFile")]
        internal static extern IntPtr CreateFile([MarshalAs(UnmanagedType.LPStr)] string strName, uint nAccess, uint nShareMode, IntPtr lpSecurity, uint nCreationFlags, uint nAttributes, IntPtr lpTemplate);

        [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "CloseHandle")]
        internal static extern int CloseHandle(IntPtr hFile);

        [DllImport("winusb.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint = "WinUsb_Initialize")]
        internal static extern int WinUsb_Initialize(IntPtr deviceHandle, out IntPtr interfaceHandle);
        
        /// <summary>
        /// new Guid(GUID_DEVINTERFACE_USB) turns one of these strings into the Guid that
        /// SetupDiGetClassDevs or RegisterForNotifications takes.
        /// </summary>
        public const string GUID_DEVINTERFACE_USB = "A5DCBF10-6530-11D2-901F-00C04FB951ED";
        public const string GUID_DEVINTERFACE_USB_HOST_CONTROLLER = "3ABF6F2D-71C4-462A-8A92-1E6861E6AF27";
        public const string GUID_DEVINTERFACE_USB_HUB = "F18A0E88-C30C-11D0-8815-00A0C906BED8";
        public const string GUID_DEVINTERFACE_HID = "4D1E55B2-F16F-11CF-88CB-001111000030";
                      
        /// <summary>
        /// Flags for SetupDiGetClassDevs, combined with OR: DIGCF_PRESENT | DIGCF_DEVICEINTERFACE
        /// gives 0x12, present devices exposing the interface class passed in.
        /// </summary>
        internal const int DIGCF_DEFAULT = 0x00000001;
        internal const int DIGCF_PRESENT = 0x00000002;
        internal const int DIGCF_ALLCLASSES = 0x00000004;
        internal const int DIGCF_PROFILE = 0x00000008;
        internal const int DIGCF_DEVICEINTERFACE = 0x00000010;

        /// <summary>
        /// DEVICE_ARRIVAL and DEVICE_REMOVECOMPLETE come as the wParam of a WM_DEVICECHANGE
        /// message; DEVTYP_DEVICEINTERFACE is the type code in a broadcast header.
        /// </summary>
        internal const int DEVICE_ARRIVAL = 0x8000;
        internal const int DEVTYP_DEVICEINTERFACE = 0x00000005;
        internal const int DEVICE_REMOVECOMPLETE = 0x8004;
        internal const int WM_DEVICECHANGE = 0x0219;

        // API declarations relating to file I/O.
        internal const uint GENERIC_READ = 0x80000000;
        internal const uint GENERIC_WRITE = 0x40000000;
        internal const uint FILE_SHARE_READ = 0x00000001;
        internal const uint FILE_SHARE_WRITE = 0x00000002;

        /// <summary>
        /// FILE_FLAG_OVERLAPPED has the same bits as GENERIC_WRITE but belongs in CreateFile's
        /// attributes argument, not its access mask.
        /// </summary>
        internal const uint FILE_FLAG_OVERLAPPED = 0x40000000;
        internal const uint FILE_FLAG_NO_BUFFERING = 0x20000000;

        internal const uint OPEN_EXISTING = 3;

        internal const uint ERROR_IO_PENDING = 997;  // Overlapped I/O is in progress.

        // Used with RegisterDeviceNotification.
        [StructLayout(LayoutKind.Sequential)]
        internal class DEV_BROADCAST_HDR
        {
            /// <summary>
            /// Declared as a class so Marshal.PtrToStructure can fill an existing instance in
            /// place; the ints mirror the native size, type and reserved fields.
            /// </summary>
            internal int dbch_size;
            internal int dbch_devicetype;
            internal int dbch_reserved;
        }

        // Used with RegisterDeviceNotification.
        [StructLayout(LayoutKind.Sequential)]
        internal class DEV_BROADCAST_DEVICEINTERFACE_1
        {
            internal int dbcc_size;
            internal int dbcc_devicetype;
            internal int dbcc_reserved;
            /// <summary>
            /// The class GUID is held inline as 16 bytes, and dbcc_name as an inline buffer of 255
            /// characters.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16, ArraySubType = UnmanagedType.U1)]
            internal byte[] dbcc_classguid;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 255)]
            internal char[] dbcc_name;
        }

        // Used with RegisterDeviceNotification.
        internal struct DevBroadcastDeviceinterface
        {
            internal int Size;
            internal int DeviceType;
            internal int Reserved;
            internal Guid ClassGuid;
            /// <summary>
            /// Name covers the first two bytes of the native name field; a registration filter
            /// leaves it 0.
            /// </summary>
            internal short Name;
        }

        // Used with SetupDiGetDeviceInterfaceDetail (callback).
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct DeviceInterfaceDetailData
        {
            public int Size;
            /// <summary>
            /// DevicePath is marshalled as an inline buffer of 256 characters, and Pack = 1 leaves
            /// no padding after Size.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string DevicePath;
        }

        // Used with SetupDiEnumDeviceInterfaces.
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct SP_DEVICE_INTERFACE_DATA
        {
            public int Size;
            public Guid InterfaceClassGuid;
            public int Flags;
            public IntPtr Reserved;
        }

        /// <summary>
        /// Equals the native INVALID_HANDLE_VALUE, -1, which CreateFile and SetupDiGetClassDevs
        /// return on failure.
        /// </summary>
        internal static IntPtr InvalidHandleValue = new IntPtr(-1);
    }
}
