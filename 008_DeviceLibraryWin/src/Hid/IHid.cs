/*
 * Contracts for HID device access and for an object holding an opened HID device; most operations
 * on IHidInteraction come in two overloads, one taking a handle already opened by
 * CreateDeviceHandle and one taking the device path.
 */
using System;

namespace DeviceLibrary.Win.Hid
{
    public interface IHidInteraction
    {
        IntPtr CreateDeviceHandle(string path);

        Tuple<uint, uint> GetReportLengths(IntPtr handle);

        Tuple<short, short> GetVendorAndProductIds(IntPtr handle);

        void SendFeatureReport(IntPtr handle, byte reportId, byte report);
        void SendFeatureReport(string path, byte reportId, byte report);

        bool SendCommand(IntPtr handle, string command, uint inputReportLength, byte descriptorByte = 0x01);
        bool SendCommand(string path, string command, uint inputReportLength, byte descriptorByte = 0x01);

        string ReadCommand(IntPtr handle, uint outputReportLength);
        string ReadCommand(string path, uint outputReportLength);

        /// <summary>
        /// Takes both report lengths that SendCommand and ReadCommand take separately, and returns
        /// a string result.
        /// </summary>
        string GetDataForCommand(IntPtr handle, string command, uint inputReportLength, uint outputReportLength);
        string GetDataForCommand(string path, string command, uint inputReportLength, uint outputReportLength);

        string GetLocationId(string path);
    }

    internal interface IHidInterface
    {
        IntPtr DeviceRef { get; }

        string DevicePath { get; }
    }
}
