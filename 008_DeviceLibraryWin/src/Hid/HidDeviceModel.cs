/*
 * Plain data holder pairing a HID device path with its handle and its input and output report
 * lengths.
 */
using System;

namespace DeviceLibrary.Win.Hid
{
    internal class HidDeviceModel
    {
        internal string Path { get; set; }
        internal nint DeviceReference { get; set; }
        internal uint InputReportLength { get; set; }
        internal uint OutputReportLength { get; set; }
    }
}
