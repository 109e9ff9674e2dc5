using System;
using System.ComponentModel;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Timers;

namespace DeviceLibrary.Win.Hid
{
    partial class HidInteraction : IHidInteraction
    {
        #region Fields
        private static readonly Logger.Core.ILog Logger = global::Logger.Core.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #endregion
        #region Methods

        /// <summary>
        /// Creates a device handle using a path that is passed in
        /// </summary>
        /// <param name="path">the path to use to create the reference handle</param>
        /// <returns>the handle to that device or 0 if nothing found</returns>
        nint IHidInteraction.CreateDeviceHandle(string path)
        {
            // fix otp mode not throwing exception for handle
            IntPtr deviceReference;
            // This device is opened with share mode 0, so no other open can share it while this
            // handle is held.
            if (path.Contains(@"VID_19B5&PID_000B"))
            {
                deviceReference = NativeMethods.CreateFile(path,
                                                           HidFile.GenericRead | HidFile.GenericWrite, // dwDesiredAccess
                                                           0, // dwShareMode
                                                           IntPtr.Zero, // lpSecurityAttributesKern,
                                                           NativeMethods.OpenExisting, // dwCreationDispostion
                                                           0, // dwFlagsAndAttributes
                                                           IntPtr.Zero);
            }
            else
            {
                deviceReference = NativeMethods.CreateFile(path,
                                                           HidFile.GenericRead | HidFile.GenericWrite, // dwDesiredAccess
                                                           HidFile.FileShareRead | HidFile.FileShareWrite, // dwShareMode
                                                           IntPtr.Zero, // lpSecurityAttributesKern,
                                                           NativeMethods.OpenExisting, // dwCreationDispostion
                                                           0, // dwFlagsAndAttributes
                                                           IntPtr.Zero);
            }
            // Callers get IntPtr.Zero instead of INVALID_HANDLE_VALUE, so zero is the single
            // failure value they need to test for.
            if (deviceReference == NativeMethods.InvalidHandleValue)
            {
                Logger.FatalFormat("Could not create device handle - {0}", new Win32Exception());
                return IntPtr.Zero;
            }
            return deviceReference;
        }
        
        Tuple<uint, uint> IHidInteraction.GetReportLengths(IntPtr handle)
        {
            // Both zero and INVALID_HANDLE_VALUE count as no handle; the result is null in that
            // case and also when the preparsed data cannot be read.
            if (handle == System.IntPtr.Zero ||
                handle == NativeMethods.InvalidHandleValue)
            {
                return null;
            }
            Tuple<uint, uint> lengths = null;
            var pp = new IntPtr();
            var caps = new NativeMethods.HidCaps();
            if (NativeMethods.HidD_GetPreparsedData(handle, ref pp))
            {
                try
                {
                    NativeMethods.HidP_GetCaps(pp, ref caps);
                    // First item is the input report byte length, second is the output report byte
                    // length.
                    lengths = new Tuple<uint, uint>((uint) caps.InputReportByteLength,
                                                    (uint) caps.OutputReportByteLength);
                }
                finally
                {
                    // The preparsed data is freed even if HidP_GetCaps throws.
                    NativeMethods.HidD_FreePreparsedData(ref pp);
                }
            }
            else
            {
                Logger.Error("Could not get report lengths");
            }
            return lengths;
        }
        
        /// <summary>
        /// Gets vendor id and product id for device.  Intialized to null but is updated if those items available
        /// </summary>
        /// <param name="handle">handle to send to and read from</param>
        /// <returns>data from the device</returns>
        Tuple<short, short> IHidInteraction.GetVendorAndProductIds(IntPtr handle)
        {
            Tuple<short, short> classIds = null;
            var hidAttributes = new NativeMethods.HIDD_ATTRIBUTES();
            // HidD_GetAttributes requires Size to be set to the struct size before the call.
            hidAttributes.Size = Marshal.SizeOf(hidAttributes);
            if (NativeMethods.HidD_GetAttributes(handle, ref hidAttributes))
            {
                Logger.InfoFormat("Vendor ID - {0} :: Product ID - {1}", hidAttributes.VendorID, hidAttributes.ProductID);
                classIds = new Tuple<short, short>(hidAttributes.VendorID, hidAttributes.ProductID);
            }
            else
            {
                Logger.Info("Could not pull vendor and product ids");
            }
            return classIds;
        }
        
        /// <summary>
        /// Sends a feature report with the reportId and single report byte
        /// </summary>
        /// <param name="handle"></param>
        /// <param name="reportId"></param>
        /// <param name="report"></param>
        void IHidInteraction.SendFeatureReport(IntPtr handle, byte reportId, byte report)
        {
            var data = new byte[255];
            // The buffer ends up 2 bytes: the report id followed by one data byte.
            Array.Resize(ref data, 2);
            data[0] = reportId;
            data[1] = report;
            
            if (NativeMethods.HidD_SetFeature(handle, data, (uint)data.Length))
            {
                Logger.InfoFormat("Feature report success Report Id: {0} :: Report Data: {1}", reportId, report);
            }
            else
            {
                var error = new Win32Exception();
                Logger.ErrorFormat("Feature report failure - {0}", error);
            }
        }
        
        /// <summary>
        /// Synchronous event, waits for either a response back or the thread to terminate
        /// Sends a command to the device
        /// </summary>
        /// <param name="handle">handle to send and read data from</param>
        /// <param name="command">command to send to device</param>
        /// <param name="inputReportLength">length of input report</param>
        /// <param name="descriptorByte">usually a control byte should either be 0x1 or 0x3</param>
        /// <returns>bool if data was sent or not</returns>
        bool IHidInteraction.SendCommand(IntPtr handle, string command, uint inputReportLength, byte descriptorByte)
        {
            // create command
            if (handle == IntPtr.Zero || handle == NativeMethods.InvalidHandleValue)
            {
                return false;
            }
            // Byte 0 holds the descriptor byte, so the command can be at most inputReportLength -
            // 1 characters; for example, length 64 allows 63.
            if (inputReportLength == 0 || Convert.ToUInt32(command.Length) > inputReportLength - 1)
            {
                return false;
            }

            var list = Encoding.ASCII.GetBytes(command.ToCharArray());
            if (list.Length == 0)
            {
                return false;
            }

            var send = new byte[255];
            // The buffer is sized to the full report length; bytes after the command stay zero as
            // padding.
            Array.Resize(ref send, (int)inputReportLength);
            if (send.Length == 0)
            {
                return false;
            }

            send[0] = descriptorByte;
            Buffer.BlockCopy(list, 0, send, 1, list.Length);
            bool returnValue;
            uint bytesWritten;
            // If the write is still blocked after 2000 ms, the timer cancels all I/O on the handle
            // so WriteFile returns with a failure.
            Timer timer = new Timer(2000);
            timer.Elapsed += (sender, args) =>
            {
                NativeMethods.CancelIoEx(handle, IntPtr.Zero);
            };
            
            timer.Start();
            Logger.DebugFormat("SendCommand [{0}]", command);
            if (NativeMethods.WriteFile(handle, send, (uint)send.Length, out bytesWritten, System.IntPtr.Zero))
            {
                returnValue = true;
            }
            else
            {
                Logger.ErrorFormat("Could not send data - {0}", new Win32Exception());
                returnValue = false;
            }
            
            timer.Stop();
            // The timer is stopped before it is closed so the cancel cannot fire on a later
            // operation.
            timer.Close();
            
            return returnValue;
        }

        /// <summary>
        /// Returns a string value that is read from the device
        /// </summary>
        /// <param name="handle">handle to send to and read from</param>
        /// <param name="outputReportLength">length of data to read from the device</param>
        /// <returns>string value that was read from the device</returns>
        string IHidInteraction.ReadCommand(IntPtr handle, uint outputReportLength)
        {
            if (handle == IntPtr.Zero || handle == NativeMethods.InvalidHandleValue)
            {
                return "";
            }
            string strData = "";
            // The buffer is always 255 bytes, so outputReportLength must not be greater than 255.
            var data = new byte[255];
            uint bytesRead;
            // The same 2000 ms cancel as in SendCommand, so a read that never gets a reply still
            // returns.
            Timer timer = new Timer(2000);
            timer.Elapsed += (sender, args) =>
            {
                NativeMethods.CancelIoEx(handle, IntPtr.Zero);
            };
            timer.Start();
            if (NativeMethods.ReadFile(handle, data, outputReportLength, out bytesRead, System.IntPtr.Zero))
            {
                // The whole buffer is parsed, not only bytesRead; a zero-filled tail is removed by
                // ParseForString.
                strData = ParseForString(data);
                Logger.DebugFormat("ReadCommand [{0}]", strData);
            }
            else
            {
                Logger.ErrorFormat("Could not get data - {0}", new Win32Exception());
            }
            
            timer.Stop();
            timer.Close();

            return strData;
        }

        /// <summary>
        /// Sends a string command to device and attempts to return a response, retrying the send once on failure
        /// </summary>
        /// <param name="handle">handle to communicate with</param>
        /// <param name="command">string command to send to device</param>
        /// <param name="inputReportLength">length of data to send to device</param>
        /// <param name="outputReportLength">length of data to read from the device</param>
        /// <returns>string data returned, empty if none</returns>
        string IHidInteraction.GetDataForCommand(IntPtr handle, string command, uint inputReportLength, uint outputReportLength)
        {
            IHidInteraction hid = this;
            // Always sends with descriptor byte 1.
            if (hid.SendCommand(handle, command, inputReportLength, 1))
            {
                return hid.ReadCommand(handle, outputReportLength);
            }
            // The retry's result is ignored, and the read runs anyway; an empty string is returned
            // if nothing arrives.
            hid.SendCommand(handle, command, inputReportLength, 1);
            return hid.ReadCommand(handle, outputReportLength);
        }

        /// <summary>
        /// Returns the location id for the device based no the path
        /// </summary>
        /// <param name="path">a device path</param>
        /// <returns>the location id if available</returns>
        string IHidInteraction.GetLocationId(string path)
        {
            var returnValue = "";
            var shortPath = GetShortPath(path);
            // Goes through all USB controller-to-device associations and keeps only the ones for
            // the two listed device IDs.
            var searcher = new ManagementObjectSearcher("select * from Win32_USBControllerDevice ");
            bool foundDevice = false;
            var locationInfo = "";

            foreach (ManagementObject obj in searcher.Get())
            {
                var obj2 = obj.GetText(TextFormat.Mof);
                if (obj2.Contains(@"VID_19B5&PID_000B") || obj2.Contains(@"VID_19B5&PID_000C"))
                {
                    var value = obj.Properties["Dependent"].Value.ToString();
                    // Once the HID entry matching this path is found, later matching entries are
                    // checked only for a USB location.
                    if (!foundDevice && value.Contains("HID"))
                    {
                        if (value.Contains(shortPath))
                        {
                            foundDevice = true;
                        }
                    }
                    else if (value.Contains("USB"))
                    {
                        var index = value.LastIndexOf(@"\", StringComparison.Ordinal);
                        // The location is the text after the last backslash, with quotes trimmed.
                        locationInfo = value.Substring(index + 1).Trim(new[] { '"' });
                    }
                }
                // The loop stops only once both the device and a location have been found; the
                // location can come from an entry seen before the match.
                if (foundDevice && !string.IsNullOrEmpty(locationInfo))
                {
                    break;
                }
            }
            if (foundDevice)
            {
                returnValue = locationInfo;
            }

            if (!string.IsNullOrEmpty(returnValue))
            {
                return returnValue;
            }
            // go with fallback
            return GetFallbackPath(path);
        }

        private string GetShortPath(string longPath)
        {
            // Takes the text between the first and last '#' and turns each '#' into an escaped
            // backslash, so it matches the WMI Dependent text. If the path has fewer than two '#',
            // Substring throws.
            var tempString = longPath.Substring(longPath.IndexOf('#') + 1);
            var finalString = tempString.Substring(0, tempString.LastIndexOf('#'));
            return finalString.Replace("#", @"\\");
        }

        private string GetFallbackPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return "";
            }

            var startIndex = path.LastIndexOf("&", StringComparison.Ordinal);
            // Returns the character just before the last '&'. A path with no '&' gives index -2
            // and throws.
            return path[startIndex - 1].ToString();
        }

        private string ParseForString(byte[] value)
        {
            // Byte 0 is the report id and is skipped; NUL bytes are removed and whitespace
            // trimmed.
            var strValue = Encoding.ASCII.GetString(value, 1, value.Length - 1);
            return strValue.Replace("\0", "").Trim();
        }
        #endregion
    }
}
