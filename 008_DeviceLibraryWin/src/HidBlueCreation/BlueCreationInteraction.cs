/*
 * Implements the HID interaction contract for one device family, mostly through
 * IBlueCreationWrapper instead of direct file reads. Handles come from CreateFile only for
 * PID_000E paths and from the wrapper's Open otherwise; Cleanup reverses this by trying the
 * wrapper's Close first and calling CloseHandle when it returns -1. Each path-based overload opens
 * a handle, delegates to its handle-based twin and, for commands and data requests, then releases
 * it. GetDataForCommand starts a background listener, sends a 63-byte report holding a one-byte
 * command code, then waits for the listener to decode the first report received. Report lengths
 * and vendor and product ids are fixed values and are not read from the device.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Management;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using DeviceLibrary.Win.Hid;
using Logger.Core;

namespace DeviceLibrary.Win.HidBlueCreation
{
    partial class BlueCreationInteraction : IHidInteraction
    {
        #region Fields

        /// <summary>
        /// Indexed by the device's boot-mode byte minus one, so byte 1 gives "Normal Mode" and byte
        /// 2 gives "FTM Mode"; any other byte throws inside the listener task.
        /// </summary>
        private static readonly string[] BootModes = new[] {"Normal Mode", "FTM Mode"};
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Native wrapper used to open, send reports to, read reports from and close devices;
        /// supplied through the constructor.
        /// </summary>
        private readonly IBlueCreationWrapper _wrapper;
        #endregion

        #region Constructor

        internal BlueCreationInteraction(IBlueCreationWrapper wrapper)
        {
            _wrapper = wrapper;
        }
        #endregion

        #region Methods

        /// <summary>
        /// The CreateFile result is returned unchecked, so an invalid handle value reaches the
        /// caller unchanged; other paths get whatever the wrapper's Open returns.
        /// </summary>
        nint IHidInteraction.CreateDeviceHandle(string path)
        {
            if (path.Contains(@"VID_19B5&PID_000E"))
            {
                var deviceReference = NativeMethods.CreateFile(path,
                                                               HidFile.GenericRead | HidFile.GenericWrite, // dwDesiredAccess
                                                               HidFile.FileShareRead | HidFile.FileShareWrite, // dwShareMode
                                                               IntPtr.Zero, // lpSecurityAttributesKern,
                                                               NativeMethods.OpenExisting, // dwCreationDispostion
                                                               0, // dwFlagsAndAttributes
                                                               IntPtr.Zero);
                return deviceReference;
            }
            return _wrapper.Open(path);
        }

        Tuple<uint, uint> IHidInteraction.GetReportLengths(nint handle)
        {
            // Fixed lengths of 63 and 64 for any handle, matching the 63-byte send buffers and
            // 64-byte read buffer used below.
            return Tuple.Create<uint, uint>(63, 64);
        }

        Tuple<short, short> IHidInteraction.GetVendorAndProductIds(nint handle)
        {
            // Fixed ids: 6581 is 0x19B5 and 13 is 0x0D, the same VID_19B5 and PID_000D values
            // found in the path strings this class checks.
            return Tuple.Create<short, short>(6581, 13);
        }

        void IHidInteraction.SendFeatureReport(nint handle, byte reportId, byte report)
        {
            byte[] data = new byte[255];
            // The report sent is three bytes: report id, report byte, then a trailing zero left by
            // the resize.
            Array.Resize(ref data, 3);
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

        void IHidInteraction.SendFeatureReport(string path, byte reportId, byte report)
        {
            // Opens a new handle for the path and forwards to the handle-based overload.
            var handle = ((IHidInteraction) this).CreateDeviceHandle(path);
            ((IHidInteraction)this).SendFeatureReport(handle, reportId, report);
        }

        bool IHidInteraction.SendCommand(nint handle, string command, uint inputReportLength, byte descriptorByte)
        {
            // The command must parse as a BlueCreationCommand, or Enum.Parse throws out of this
            // method.
            var cmd = (BlueCreationCommand) Enum.Parse(typeof (BlueCreationCommand), command);
            // done is never changed, so every command that parses returns true, whatever
            // SendReport does.
            bool done = true;
            if (cmd == BlueCreationCommand.DfuMode)
            {
                // Only DfuMode sends anything: a 63-byte report with 0x0b in byte 0 and zeros
                // elsewhere; inputReportLength and descriptorByte are not used.
                var sendData = new byte[63];
                sendData[0] = 0x0b;
                _wrapper.SendReport(handle, sendData, 63);
            }
            return done;
        }


        bool IHidInteraction.SendCommand(string path, string command, uint inputReportLength, byte descriptorByte)
        {
            var handle = ((IHidInteraction) this).CreateDeviceHandle(path);
            var success = ((IHidInteraction) this).SendCommand(handle, command, inputReportLength, descriptorByte);
            // Releases the handle opened above through the wrapper-first Cleanup.
            Cleanup(handle);
            return success;
        }
        
        string IHidInteraction.GetDataForCommand(nint handle, string command, uint inputReportLength, uint outputReportLength)
        {
            // Only a zero handle is rejected here; any other value is passed to the wrapper.
            if (handle == IntPtr.Zero)
            {
                return "";
            }

            var sendData = new byte[63];
            // The command is a decimal byte code, so "5" puts 0x05 in byte 0; text that is not
            // numeric or is above 255 throws out of this method.
            sendData[0] = byte.Parse(command);
            // The listener is started before the send, so polling is already running when the
            // report goes out; if the send fails, the listener keeps polling in the background and
            // its result is discarded.
            var listener = DataListener(handle);
            if (!_wrapper.SendReport(handle, sendData, (uint) sendData.Length))
            {
               Logger.WarnFormat("Error sending command - [{0}]", command);
               return "";
            }
            
            try
            {
                // Wait throws an AggregateException when the task faults; it is caught here so the
                // fault can be read from listener.Exception below.
                listener.Wait();
            }
            catch (AggregateException)
            {
            }
            var exception = listener.Exception;
            if (exception != null)
            {
                Logger.ErrorFormat("Task encountered an error processing data - {0}", exception);
                return string.Empty;
            }
            // Empty when no report arrived within the 20 polls or when the event byte was not
            // recognised.
            return listener.Result;
        }

        string IHidInteraction.GetDataForCommand(string path, string command, uint inputReportLength, uint outputReportLength)
        {
            var handle = ((IHidInteraction) this).CreateDeviceHandle(path);
            var value = ((IHidInteraction) this).GetDataForCommand(handle, command, inputReportLength, outputReportLength);
            Cleanup(handle);
            return value;
        }

        /// <summary>
        /// Queries WMI for all USB controller-device links, looks only at entries whose MOF text
        /// names PID_000D or PID_000E, and returns a location only after an HID entry matching this
        /// path has been seen.
        /// </summary>
        string IHidInteraction.GetLocationId(string path)
        {
            string returnValue = "";
            string shortPath = GetShortPath(path);
            var searcher = new ManagementObjectSearcher("select * from Win32_USBControllerDevice ");
            bool foundDevice = false;
            string locationInfo = "";

            foreach (ManagementObject obj in searcher.Get())
            {
                var obj2 = obj.GetText(TextFormat.Mof);
                if (obj2.Contains(@"VID_19B5&PID_000D") || obj2.Contains(@"VID_19B5&PID_000E"))
                {
                    var value = obj.Properties["Dependent"].Value.ToString();
                    // Until a match is found, HID entries only test for this device's short path;
                    // after that they fall to the USB branch.
                    if (!foundDevice && value.Contains("HID"))
                    {
                        if (value.Contains(shortPath))
                        {
                            foundDevice = true;
                        }
                    }
                    else if (value.Contains("USB"))
                    {
                        int index = value.LastIndexOf(@"\", StringComparison.Ordinal);
                        // Keeps the text after the last backslash with quotes trimmed, so a value
                        // ending in \\ABC" yields ABC; a later USB entry overwrites an earlier
                        // one.
                        locationInfo = value.Substring(index + 1).Trim(new[] { '"' });
                    }
                }
                if (foundDevice && !string.IsNullOrEmpty(locationInfo))
                {
                    break;
                }
            }
            if (foundDevice)
            {
                returnValue = locationInfo;
            }

            // When no matching entry or no USB location was found, the fallback takes a single
            // character from the device path.
            if (!string.IsNullOrEmpty(returnValue))
            {
                return returnValue;
            }
            // go with fallback
            return GetFallbackPath(path);
        }

        private string GetShortPath(string longPath)
        {
            // Example: \\?\hid#vid_19b5&pid_000d#7&abc&1&0000#{guid} becomes
            // vid_19b5&pid_000d#7&abc&1&0000. A path with no '#' throws
            // ArgumentOutOfRangeException on the next line.
            string tempString = longPath.Substring(longPath.IndexOf('#') + 1);
            string finalString = tempString.Substring(0, tempString.LastIndexOf('#'));
            // Each '#' becomes a doubled backslash, as backslashes appear in WMI reference
            // strings, giving vid_19b5&pid_000d\\7&abc&1&0000.
            return finalString.Replace("#", "\\\\");
        }

        private string GetFallbackPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return "";
            }
            // Returns the character just before the last '&': for ...#7&abc&1&0000#{guid} that is
            // "1". With no '&', or with '&' first, the index is negative and this throws.
            int startRemovalIndex = path.LastIndexOf("&", StringComparison.Ordinal);
            return path[startRemovalIndex - 1].ToString(CultureInfo.InvariantCulture);
        }

        private Task<string> DataListener(nint handle)
        {
            // Runs on a background task; each poll reads up to 64 bytes with 100 passed as the
            // wait, and the loop ends on the first read that returns data or after 20 polls.
            return TaskEx.Run(() =>
                {
                    string stringValue = "";
                    bool flag = true;
                    int counter = 0;
                    while (flag)
                    {
                        var value = new byte[64];
                        var count = _wrapper.ReadReport(handle, value, (uint)value.Length, 100);
                        if (count > 0)
                        {
                            // Byte 1 holds the event id and the payload starts at byte 2.
                            var bfEvent = (BlueCreationEvent)value[1];
                            stringValue = "";
                            switch (bfEvent)
                            {
                                case BlueCreationEvent.EventBootMode:
                                    stringValue = BootModes[value[2] - 1];
                                    break;
                                case BlueCreationEvent.EventBattTemp:
                                    // Big-endian 16-bit value: bytes 0x0F and 0xA0 give 4000.
                                    stringValue = string.Format("{0}",
                                                                (value[2] << 8) | value[3]);
                                    break;
                                case BlueCreationEvent.EventBattCurrCharge:
                                    // Same big-endian decode with an mV suffix, so 0x0F 0xA0 gives
                                    // "4000mV".
                                    stringValue = string.Format("{0}mV", ((value[2] << 8) | value[3]));
                                    break;
                                case BlueCreationEvent.EventBtMac:
                                    var sbMac = new StringBuilder();
                                    // Bytes 2 to 7 as hex pairs joined by colons: 00 1A 7D DA 71
                                    // 13 gives "00:1A:7D:DA:71:13".
                                    for (int x = 2; x <= 7; x++)
                                    {
                                        sbMac.AppendFormat("{0:X2}", value[x]);
                                        sbMac.Append(x == 7 ? "" : ":");
                                    }
                                    stringValue = sbMac.ToString();
                                    break;
                                case BlueCreationEvent.EventVersion:
                                    var sb = new StringBuilder();
                                    // Reads bytes as characters until the first zero or the end of
                                    // the 64-byte buffer, so at most 62 characters.
                                    for (int x = 2; x < value.Length; x++)
                                    {
                                        if (value[x] == 0)
                                        {
                                            break;
                                        }    
                                        var val = value[x];
                                        sb.AppendFormat("{0}", Convert.ToChar(val));
                                    }
                                    stringValue = sb.ToString();
                                    break;
                                default:
                                    // An unknown event is logged, and the loop still ends with an
                                    // empty string.
                                    Logger.WarnFormat("unknown id {0}", value[1]);
                                    break;
                            }
                            // exit loop
                            flag = false;
                        }
                        // Every poll counts, including the one that returned data, so at most 20
                        // reads are made.
                        counter++;
                        if (counter >= 20)
                        {
                            flag = false;
                        }
                    }
                    return stringValue;
                });
        }

        internal void Cleanup(nint deviceRef)
        {
            // Tries the wrapper's Close first; CloseHandle is called only when it returns -1 and
            // the handle is nonzero.
            if (_wrapper.Close(deviceRef) == -1)
            {
                if (deviceRef != IntPtr.Zero)
                {
                    NativeMethods.CloseHandle(deviceRef);
                }
            }
        }

        internal void Cleanup(nint deviceRef, string path)
        {
            if (deviceRef != IntPtr.Zero)
            {
                // Chooses how to close by the path instead of by trying: PID_000D paths go to the
                // wrapper, all others to CloseHandle; a zero handle is skipped.
                if (path.Contains(@"VID_19B5&PID_000D"))
                {
                    _wrapper.Close(deviceRef);
                }
                else
                {
                   NativeMethods.CloseHandle(deviceRef); 
                }                
            }
        }
        #endregion
    }
}
