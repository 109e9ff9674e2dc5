/*
 * Registers a window for device-interface arrival and removal messages of one interface class,
 * unregisters it again, and tests whether a received broadcast names a given device path.
 * RegisterForNotifications stores the handle that UnregisterForNotifications passes back, so it
 * must run first, and a second registration overwrites the stored handle. CheckAgainstKnownDevice
 * takes a pointer to a broadcast, as carried in the lParam of WM_DEVICECHANGE.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Logger.Core;
using System.Reflection;

namespace RenviNix.Utils
{
    internal class UsbNotificationController
    {
        private readonly Logger.Core.ILog _log = LogManager.GetLogger(
            System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType
        );

        private readonly IntPtr _windowHandle;
        private IntPtr _notificationHandle;

        internal UsbNotificationController(IntPtr windowHandle)
        {
            _windowHandle = windowHandle;
        }

        public void RegisterForNotifications(Guid deviceTypeGuid)
        {
            _log.InfoFormat("Registering for {0} notifications", deviceTypeGuid);

            NativeMethods.DevBroadcastDeviceinterface di = new NativeMethods.DevBroadcastDeviceinterface();

            di.DeviceType = NativeMethods.DEVTYP_DEVICEINTERFACE;
            di.Reserved = 0;
            di.ClassGuid = deviceTypeGuid;
            di.Name = 0;
            // For this layout Marshal.SizeOf gives 32: three ints, a 16-byte Guid and a two-byte
            // short, padded to a multiple of four.
            di.Size = Marshal.SizeOf(di);

            IntPtr buffer = Marshal.AllocHGlobal(di.Size);
            Marshal.StructureToPtr(di, buffer, true);

            // Flags 0 tells Windows the handle is a window, which then gets WM_DEVICECHANGE for
            // the filtered class.
            _notificationHandle = NativeMethods.RegisterDeviceNotification(_windowHandle, buffer, 0);

            _log.InfoFormat("dbi size - {0}", di.Size);
        }

        public void UnregisterForNotifications()
        {
            _log.Info("Unregistering for notifications");

            bool result = NativeMethods.UnregisterDeviceNotification(_notificationHandle);

            if (!result)
            {
                // The parameterless Win32Exception picks up the last Win32 error, kept because the
                // import sets SetLastError.
                var err = new Win32Exception();
                _log.ErrorFormat("Unregistering from notifications failed - {0}", err);
            }
        }

        public bool CheckAgainstKnownDevice(IntPtr lParam, string devicePathName)
        {
            bool isMatched = false;

            NativeMethods.DEV_BROADCAST_DEVICEINTERFACE_1 devBroadcastDeviceInterface = new NativeMethods.DEV_BROADCAST_DEVICEINTERFACE_1();
            NativeMethods.DEV_BROADCAST_HDR devBroadcastHeader = new NativeMethods.DEV_BROADCAST_HDR();

            // The header is read first so the larger structure is read only for a device-interface
            // broadcast; any other type returns false.
            Marshal.PtrToStructure(lParam, devBroadcastHeader);

            if (devBroadcastHeader.dbch_devicetype == NativeMethods.DEVTYP_DEVICEINTERFACE)
            {
                int devPathNameSize = Convert.ToInt32((devBroadcastHeader.dbch_size - 32));
                Array.Resize(ref devBroadcastDeviceInterface.dbcc_name, devPathNameSize);

                Marshal.PtrToStructure(lParam, devBroadcastDeviceInterface);
                string broadcastDevicePathName = new string(devBroadcastDeviceInterface.dbcc_name, 0, devPathNameSize);

                // Null characters are removed before an ordinal, case-insensitive comparison, so
                // padding after the path does not block a match.
                isMatched = string.Compare(broadcastDevicePathName.Replace("\0", ""), 
                                           devicePathName, 
                                           StringComparison.OrdinalIgnoreCase) == 0;
            }

            return isMatched;
        }
    }
}
