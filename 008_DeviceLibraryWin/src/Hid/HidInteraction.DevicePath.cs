/*
 * Lets callers holding only a device path use the handle-based operations. Each overload opens
 * through OpenPath, delegates inside try/finally and closes through ClosePath, so the handle never
 * outlives the call, even when the handle overload throws. A failed open gives a zero handle that
 * is still passed on, and ClosePath then skips it.
 */
using System;

namespace DeviceLibrary.Win.Hid
{
    /// <summary>
    /// The device-path overloads: each opens a handle for the path, calls the handle overload and
    /// closes the handle again.
    /// </summary>
    partial class HidInteraction
    {
        void IHidInteraction.SendFeatureReport(string path, byte reportId, byte report)
        {
            var handle = OpenPath(path);
            try
            {
                ((IHidInteraction)this).SendFeatureReport(handle, reportId, report);
            }
            finally
            {
                ClosePath(handle);
            }
        }

        bool IHidInteraction.SendCommand(string path, string command, uint inputReportLength, byte descriptorByte)
        {
            var handle = OpenPath(path);
            try
            {
                // The cast is required because these members are explicit interface
                // implementations and cannot be called on this directly.
                return ((IHidInteraction)this).SendCommand(handle, command, inputReportLength, descriptorByte);
            }
            finally
            {
                ClosePath(handle);
            }
        }

        string IHidInteraction.ReadCommand(string path, uint outputReportLength)
        {
            var handle = OpenPath(path);
            try
            {
                return ((IHidInteraction)this).ReadCommand(handle, outputReportLength);
            }
            finally
            {
                ClosePath(handle);
            }
        }

        string IHidInteraction.GetDataForCommand(string path, string command, uint inputReportLength, uint outputReportLength)
        {
            var handle = OpenPath(path);
            try
            {
                return ((IHidInteraction)this).GetDataForCommand(handle, command, inputReportLength, outputReportLength);
            }
            finally
            {
                ClosePath(handle);
            }
        }

        /// <summary>
        /// Zero when the device could not be opened; the handle overloads then do nothing.
        /// </summary>
        private IntPtr OpenPath(string path)
        {
            return ((IHidInteraction)this).CreateDeviceHandle(path);
        }

        private static void ClosePath(IntPtr handle)
        {
            // A zero handle means nothing was opened, so there is nothing to close.
            if (handle != IntPtr.Zero)
            {
                NativeMethods.CloseHandle(handle);
            }
        }
    }
}
