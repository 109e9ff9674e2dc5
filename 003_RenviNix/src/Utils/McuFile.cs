/*
 * Reads the device firmware version by running a bundled flasher executable with a dump command,
 * collecting its standard output as bytes and scanning them for a version string. GetMcuVersion
 * does the work on a thread-pool thread and blocks its caller on a ManualResetEvent for at most 20
 * seconds. Create wraps the bytes in an McuFile, whose Version property probes four fixed offsets,
 * each widened by SearchRadius, and takes the first eight-byte window made only of digits, dots
 * and spaces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Logger.Core;
using System.Diagnostics;
using System.Reflection;

namespace RenviNix.Utils
{
    public class McuFile
    {
        private static readonly ILog _log = LogManager.GetLogger(
                System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType
                );

        public List<byte> FileBytes { get; set; }

        public static string GetMcuVersion()
        {
            String retValue = "";

            _log.Info("Attempting to get bootloader-version");

            System.Threading.ManualResetEvent resetEvent = new System.Threading.ManualResetEvent(false);

            System.Threading.ThreadPool.QueueUserWorkItem((state) =>
                {
                    try
                    {
                        Process p = new Process();
                        p.StartInfo.WorkingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                        p.StartInfo.UseShellExecute = false;
                        p.StartInfo.CreateNoWindow = true;
                        p.StartInfo.RedirectStandardOutput = true;
                        p.StartInfo.RedirectStandardError = true;
                        p.StartInfo.FileName = "binn\\DFUFlasher.exe";
                        p.StartInfo.Arguments = "ZeppelinAir dump"; 
                        p.Start();

                        // Read the device output, then wait for exit, then get the error
                        List<byte> fileBytes = new List<byte>();
                        // ReadByte throws EndOfStreamException when the output ends, which is what
                        // stops the endless loop; that exception is logged as an error even on a
                        // normal finish.
                        using (BinaryReader reader = new BinaryReader(p.StandardOutput.BaseStream))
                        {
                            try
                            {
                                while (true)
                                {
                                    fileBytes.Add(reader.ReadByte());
                                }
                            }
                            catch (Exception e)
                            {
                                _log.Error(e);
                            }
                        }

                        // Read the estandard error
                        string errors = p.StandardError.ReadToEnd(); 
                        // Standard output is drained first, then standard error is read and the
                        // exit awaited.
                        p.WaitForExit();

                        // Analyse the file that was popped out
                        var fileObj = McuFile.Create(fileBytes);
                        string mcuVersion = fileObj.Version;

                        _log.Info("MCU Version - " + mcuVersion);
                        _log.Error("Speaker:McuFirmwareVersion Errors - " + errors);

                        retValue = mcuVersion;

                        // Both the success and failure paths set the event, so the waiting caller
                        // wakes at once instead of running into the timeout.
                        resetEvent.Set();
                    }
                    catch (Exception e)
                    {
                        _log.Error("Speaker:McuFirmwareVersion - exception: " + e.Message);
                        retValue = string.Empty;

                        resetEvent.Set();
                    }
                }
                );

            // If 20 seconds pass with no signal, retValue is returned as it stands, normally the
            // initial empty string.
            resetEvent.WaitOne(20000, false);
            return retValue;
        }

        public static McuFile Create(List<byte> fileBytes)
        {
            return new McuFile { FileBytes = fileBytes };
        }

        public int SearchRadius { get { return 13; } }

        /// <summary>
        /// Offsets are tried in the order shown and the first hit wins; "Unknown" comes back when
        /// all four fail. A dump too short for an offset makes the list indexer throw, which
        /// GetMcuVersion catches and reports as an empty string.
        /// </summary>
        public string Version
        {
            get
            { 
                // Check multiple offsets
                string version = SearchForVersion(111104);
                if (version != string.Empty)
                    return version;

                 version = SearchForVersion(113390);
                if (version != string.Empty)
                    return version;

                version = SearchForVersion(114086);
                if (version != string.Empty)
                    return version;

                version = SearchForVersion(153054);
                if (version != string.Empty)
                    return version;

                return "Unknown";
            }
        }

        /// <summary>
        /// Tries start positions from address - 13 to address + 12, 26 in all, because the loop
        /// stops before SearchRadius.
        /// </summary>
        public string SearchForVersion(int address)
        {
            for (int i = -SearchRadius; i < SearchRadius; i++)
            {
                string result = GetVersionString(address + i);
                if (result != string.Empty)
                {
                    return result;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Reads exactly eight bytes from address. Bytes 0x30 to 0x3F are written as the decimal
        /// value of b - 0x30, so '5' gives "5" and 0x3A gives "10"; 0x2E adds a dot, 0x20 a space,
        /// and any other byte rejects the window with an empty string.
        /// </summary>
        public string GetVersionString(int address)
        {
            string version = string.Empty;
            for (int index = 0; index < 8; index++)
            {
                byte b = FileBytes[address + index];

                if (b>=0x30 && b<0x40)
                {
                    int n = b - 0x30;
                    version += n.ToString("0");
                }
                else if (b == 0x2E)
                    version += ".";
                else if (b == 0x20)
                    version += " ";
                else
                {
                    return string.Empty;
                }
            }
            return version;
        }
    }
}
