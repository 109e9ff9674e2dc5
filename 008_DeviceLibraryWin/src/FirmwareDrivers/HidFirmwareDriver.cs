/*
 * Drives a firmware upgrade by running upgrade.cmd from a given folder as a windowless child
 * process and reporting the result through three events. ApplyFirmware validates the folder and
 * script synchronously, then queues the run on the thread pool, where PerformFirmwareUpdate starts
 * the process, notifies ExpectLossAction and blocks until exit. The output handler turns leading
 * percentages into progress events and flags the device as lost when one specific error line
 * appears; that flag chooses between DeviceLost and FirmwareError when the exit code is non-zero.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using DeviceLibrary.Core;
using DeviceLibrary.Core.CustomEventArgs;
using Logger.Core;

namespace DeviceLibrary.Win.FirmwareDrivers
{
    class HidFirmwareDriver : IFirmwareDriver
    {
        private static readonly ILog Logger =
            LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Written by OutputDataReceived on a pipe-reading thread and read by the queued work item
        /// once the process has exited.
        /// </summary>
        private bool _lostDevice;
        private readonly string _deviceIdentifier;

        public Action<string> ExpectLossAction { private get; set; }

        public HidFirmwareDriver(string deviceIdentifier)
        {
            _deviceIdentifier = deviceIdentifier;
        }

        public event EventHandler<FirmwareUpdateSucceededEventArgs> FirmwareUpdateSucceeded;
        public event EventHandler<FirmwareProgressEventArgs> FirmwareProgessChanged;
        public event EventHandler<FirmwareUpdateFailureEventArgs> FirmwareUpdateFailure;

        void IFirmwareDriver.ApplyFirmware(string path)
        {
            _lostDevice = false;

            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
            {
                Logger.ErrorFormat("Directory {0} does not exist", path);
                RaiseFirmwareUpdateFailed(FirmwareUpdateFailureEventArgs.ErrorCodes.CouldNotFindFile);
                return;
            }

            // A forward slash joins the parts; "C:\fw" gives "C:\fw/upgrade.cmd", which Windows
            // path handling accepts.
            var firmwareFile = string.Format("{0}/upgrade.cmd", path);

            if (!File.Exists(firmwareFile))
            {
                Logger.ErrorFormat("File {0} does not exist", firmwareFile);
                RaiseFirmwareUpdateFailed(FirmwareUpdateFailureEventArgs.ErrorCodes.CouldNotFindFile);
                return;
            }

            // ApplyFirmware returns as soon as the work is queued; success or failure arrives
            // later through the events, on a thread-pool thread.
            ThreadPool.QueueUserWorkItem(state =>
                {
                    int exitCode = PerformFirmwareUpdate(path, firmwareFile);

                    if (exitCode == 0)
                    {
                        RaiseFirmwareUpdateSucceeded();
                    }
                    else
                    {
                        RaiseFirmwareUpdateFailed(_lostDevice ? FirmwareUpdateFailureEventArgs.ErrorCodes.DeviceLost : FirmwareUpdateFailureEventArgs.ErrorCodes.FirmwareError);
                    }
                });
        }
        
        private int PerformFirmwareUpdate(string firmwarePath, string firmwareFile)
        {
            // UseShellExecute must be false for stream redirection, and the working directory is
            // the firmware folder so relative paths inside the script resolve there.
            var processCmd = new ProcessStartInfo
            {
                CreateNoWindow = true,
                FileName = firmwareFile,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                WorkingDirectory = firmwarePath
            };

            Logger.Info("Starting the upgrade process");

            using (var commandToRun = Process.Start(processCmd))
            {
                if (commandToRun != null)
                {
                    commandToRun.EnableRaisingEvents = true;
                    commandToRun.OutputDataReceived += OutputDataReceived;
                    commandToRun.ErrorDataReceived += OnErrorDataReceived;

                    commandToRun.BeginOutputReadLine();
                    commandToRun.BeginErrorReadLine();
                    try
                    {
                        Logger.Info("Awaiting end of the process...");

                        // A throw from this callback is caught below and becomes exit code -1,
                        // reported as a failure.
                        ExpectLossAction(_deviceIdentifier);

                        // Blocks until the script ends and its redirected output has been drained,
                        // so progress and lost-device handling finish before the exit code is
                        // judged.
                        commandToRun.WaitForExit();

                        return commandToRun.ExitCode;
                    }
                    catch (Exception ex)
                    {
                        Logger.ErrorFormat("Exception occured in firmware update {0}", ex);
                        return - 1;
                    }
                    finally 
                    {
                        // Detached however the try block ends, before the using block disposes the
                        // process.
                        commandToRun.OutputDataReceived -= OutputDataReceived;
                        commandToRun.ErrorDataReceived -= OnErrorDataReceived;
                    }
                }

                // Reached only when Process.Start returned null.
                Logger.Error("processCmd is null");

                return -1;
            }
        }

        private void OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            var output = e.Data;
            if (string.IsNullOrEmpty(output))
            {
                return;
            }

            Logger.InfoFormat("Output: {0}", output);

            // "75%" or "75% written" both report 75; unparsable prefixes and zero are dropped
            // without an event.
            if (output.Contains("%"))
            {
                var progress = output.Substring(0, output.IndexOf("%", StringComparison.Ordinal));

                int progVal;
                int.TryParse(progress, out progVal);

                if (progVal != 0)
                {
                    RaiseFirmwareProgressChanged(progVal);
                }
            }
            else
            if (output.Equals("Error running upgrade command: Failed to get feature information (GetStatus)",
                              StringComparison.OrdinalIgnoreCase))
            {
                Logger.Info("OutputDataReceived - Believe device lost");
                _lostDevice = true;
            }
        }

        /// <summary>
        /// Standard-error lines are only logged and never change progress or the failure code.
        /// </summary>
        private void OnErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            // just log this
            var outputError = e.Data;
            if (string.IsNullOrEmpty(outputError))
            {
                return;
            }

            Logger.InfoFormat("Error: {0}", outputError);
        }

        #region RaiseEvents

        /// <summary>
        /// Each raiser checks for subscribers first, so raising with none attached does nothing.
        /// </summary>
        void RaiseFirmwareUpdateSucceeded()
        {
            if (FirmwareUpdateSucceeded != null) 
                FirmwareUpdateSucceeded(this, new FirmwareUpdateSucceededEventArgs());
        }

        void RaiseFirmwareProgressChanged(int progress)
        {
            if (FirmwareProgessChanged != null) 
                FirmwareProgessChanged(this, new FirmwareProgressEventArgs(progress));
        }

        void RaiseFirmwareUpdateFailed(FirmwareUpdateFailureEventArgs.ErrorCodes errorCode)
        {
            if(FirmwareUpdateFailure != null)
                FirmwareUpdateFailure(this, new FirmwareUpdateFailureEventArgs(errorCode));
        }

        #endregion
    }
}
