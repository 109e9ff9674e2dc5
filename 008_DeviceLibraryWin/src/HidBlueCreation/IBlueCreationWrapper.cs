/*
 * Wrapper contract for BlueCreation USB devices: devices are counted and fetched by index, opened
 * by path into an IntPtr handle that the report, PS key, reset and DFU calls take, then released
 * with Close; USB arrival and removal can be watched through a callback.
 */
using System;

namespace DeviceLibrary.Win.HidBlueCreation
{
    public enum UsbDeviceNotification
    {
        UsbDeviceConnected = 0,
        UsbDeviceDisconnected
    }

    /// <summary>
    /// Called with the device path, vendor and product IDs, and whether the device connected or
    /// disconnected.
    /// </summary>
    public delegate void UsbNotification(string devicePath, UInt16 vid, UInt16 pid, UsbDeviceNotification connectionStatus);

    public interface IBlueCreationWrapper 
    {
        bool Init();

        void Exit();

        Int32 FoundDevicesCount();

        string GetDevice(Int32 deviceNumber);

        IntPtr Open(string devicePath);

        Int32 Close(IntPtr device);

        bool SendReport(IntPtr device, byte[] data, UInt32 length);

        bool SendRawReport(IntPtr device, string data, UInt32 length);

        Int32 ReadReport(IntPtr device, byte[] data, UInt32 length, Int32 milliseconds);

        bool ReadPsKey(IntPtr device, UInt32 keyNumber, byte[] data, UInt32 length);

        bool WritePskey(IntPtr device, UInt32 keyNumber, byte[] data, UInt32 length);

        void ResetDevice(IntPtr device);

        void DfuBoot(IntPtr device);

        Int32 WaitForUsbDevice(UInt16 vendorId, UInt16 productId, Int32 timeout);

        Int32 StartUsbNotifications(UsbNotification notificationCallback);

        Int32 StopUsbNotifications();
    }
}
