using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

using RenviNix.Interfaces;
using RenviNix.Utils;

namespace RenviNix.Classes
{
    /// <summary>
    /// Updates a speaker connected by USB in its DFU (bootloader) mode: the image is written by
    /// the bundled flasher binn\DFUFlasher.exe in three steps, erase, flash and start.
    /// </summary>
    public class SpeakerInterface_USBFirmwareUpdate : IFirmwareInitiate
    {
        /// <summary>
        /// The speaker's MCU shows these ids only while in DFU mode.
        /// </summary>
        private const int DfuVid = 0x03EB;
        private const int DfuPid = 0x2FF8;

        private const string FlasherFileName = "binn\\DFUFlasher.exe";
        private const string FlasherTarget = "ZeppelinAir";

        private delegate void ApplyFirmwareAsyncDelegate(string filePath);

        readonly private Logger.Core.ILog _log = Logger.Core.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private IFirmwareProgressCallback _callbackImplementation;

        public SpeakerInterface_USBFirmwareUpdate()
        {
        }

        int IFirmwareInitiate.FIRMWARE_TYPE
        {
            get { return (int)FIRMWARE_TYPE.INTERFACE_USB; }
        }

        public DateTime StartTime { get; private set; }
        public TimeSpan Duration { get; private set; }

        public object SpeakerPackage { get; set; }

        /// <summary>
        /// The speaker in DFU mode found by the last CheckForDfuZeppelin, or null.
        /// </summary>
        public static ISpeakerDevice CurrentUsbDevice { get; private set; }

        /// <summary>
        /// Looks for a speaker in DFU mode on USB; usbDevice (also kept as CurrentUsbDevice) is
        /// that speaker, or null.
        /// </summary>
        public static bool CheckForDfuZeppelin(out object usbDevice)
        {
            CurrentUsbDevice = SpeakerUsbDiscovery.FindUsbDevice(DfuVid, DfuPid);
            usbDevice = CurrentUsbDevice;
            return CurrentUsbDevice != null;
        }

        /// <summary>
        /// A speaker must be in DFU mode before the update starts.
        /// </summary>
        public bool PreConditions()
        {
            object usbDevice;
            return CheckForDfuZeppelin(out usbDevice);
        }

        /// <summary>
        /// A USB update always writes a downloaded image; nothing resumes on the speaker itself.
        /// </summary>
        public bool ShouldDownloadFile()
        {
            return true;
        }

        /// <summary>
        /// Returns true once flashing has started; progress and the outcome arrive through the
        /// callback.
        /// </summary>
        public bool ApplyFirmware(string filePath, IFirmwareProgressCallback progressCallback)
        {
            _callbackImplementation = progressCallback;
            StartTime = DateTime.Now;

            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                _log.ErrorFormat("ApplyFirmware:: Firmware file [{0}] not found", filePath);
                _callbackImplementation.FirmwareError(CurrentUsbDevice, ErrorStates.FileCorrupt);
                return false;
            }

            if (!PreConditions())
            {
                _log.Error("ApplyFirmware:: No speaker in DFU mode");
                _callbackImplementation.FirmwareError(null, ErrorStates.LostDevice);
                return false;
            }

            _callbackImplementation.TotalSteps(3);
            var invoker = new ApplyFirmwareAsyncDelegate(ApplyFirmwareAsync);
            invoker.BeginInvoke(filePath, ApplyFirmwareAsyncCallback, invoker);
            return true;
        }

        private void ApplyFirmwareAsync(string filePath)
        {
            ISpeakerDevice device = CurrentUsbDevice;

            // The version the MCU holds before the update, read from its dump.
            _callbackImplementation.FirmwareUpdatingMcuVersion(McuFile.GetMcuVersion());

            string[] commands = { "erase", string.Format("flash \"{0}\"", Path.GetFullPath(filePath)), "start" };
            for (int step = 0; step < commands.Length; step++)
            {
                _callbackImplementation.FirmwareUpdatingProgress(device, step + 1, 0);
                string errors;
                int exitCode = RunFlasher(commands[step], out errors);
                if (exitCode != 0)
                {
                    _log.ErrorFormat("ApplyFirmwareAsync:: DFUFlasher {0} failed ({1}) - {2}", commands[step], exitCode, errors);
                    _callbackImplementation.FirmwareError(device, null, "DFUFlasher " + commands[step] + " failed: " + errors);
                    object stillThere;
                    // A speaker still in DFU mode refused the image; one that has gone was lost.
                    _callbackImplementation.FirmwareError(device, CheckForDfuZeppelin(out stillThere) ? ErrorStates.FileCorrupt : ErrorStates.LostDevice);
                    return;
                }
                _callbackImplementation.FirmwareUpdatingProgress(device, step + 1, 100);
            }

            Duration = DateTime.Now - StartTime;
            // "start" leaves DFU mode and boots the new firmware.
            _callbackImplementation.SpeakerRebooting(device, true);
            _callbackImplementation.SpeakerReady(device);
        }

        /// <summary>
        /// Runs the flasher from the program's folder, as the MCU version dump does, and returns
        /// its exit code.
        /// </summary>
        private int RunFlasher(string command, out string errors)
        {
            using (Process p = new Process())
            {
                p.StartInfo.WorkingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.FileName = FlasherFileName;
                p.StartInfo.Arguments = FlasherTarget + " " + command;

                _log.InfoFormat("RunFlasher:: {0} {1}", FlasherFileName, p.StartInfo.Arguments);
                p.Start();
                // Both streams are drained before waiting, so a full pipe cannot stall the flasher.
                var output = p.StandardOutput.ReadToEndAsync();
                errors = p.StandardError.ReadToEnd();
                _log.Info(output.Result);
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        private void ApplyFirmwareAsyncCallback(IAsyncResult ar)
        {
            var invoker = (ApplyFirmwareAsyncDelegate)ar.AsyncState;
            try
            {
                invoker.EndInvoke(ar);
            }
            catch (Exception ex)
            {
                _log.ErrorFormat("ApplyFirmwareAsyncCallback:: Invoker failed {0}", ex);
                _callbackImplementation.FirmwareError(CurrentUsbDevice, ErrorStates.LostDevice);
            }
        }
    }
}
