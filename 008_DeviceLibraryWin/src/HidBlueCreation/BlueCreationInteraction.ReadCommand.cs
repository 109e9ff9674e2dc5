/*
 * Reads one event report from a BlueCreation device, by handle or by path; the path overload opens
 * a handle, reads, then passes the handle to Cleanup.
 */
using System;
using DeviceLibrary.Win.Hid;

namespace DeviceLibrary.Win.HidBlueCreation
{
    partial class BlueCreationInteraction
    {
        /// <summary>
        /// Reads the device's next event report, as GetDataForCommand does after its send; empty
        /// when nothing usable arrives.
        /// </summary>
        string IHidInteraction.ReadCommand(nint handle, uint outputReportLength)
        {
            if (handle == IntPtr.Zero)
            {
                return "";
            }

            try
            {
                // Result blocks until DataListener's task finishes; a fault inside it arrives
                // wrapped in AggregateException, caught below to return empty.
                return DataListener(handle).Result;
            }
            catch (AggregateException exception)
            {
                Logger.ErrorFormat("Task encountered an error processing data - {0}", exception);
                return string.Empty;
            }
        }

        string IHidInteraction.ReadCommand(string path, uint outputReportLength)
        {
            var handle = ((IHidInteraction) this).CreateDeviceHandle(path);
            // After a failed open the handle is zero, so this returns an empty string.
            var value = ((IHidInteraction) this).ReadCommand(handle, outputReportLength);
            Cleanup(handle);
            return value;
        }
    }
}
