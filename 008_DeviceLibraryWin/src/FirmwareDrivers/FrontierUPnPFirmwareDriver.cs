/*
 * Drives a firmware update over UPnP and reports progress, success or failure through three
 * events. ApplyFirmware asks the device for its update state on a task. Only an available update
 * starts BeginFirmwareProcess, which runs on that task's continuation and blocks it while polling.
 * The code treats progress as two consecutive 0–100 runs and folds them into one 0–100 figure.
 * Success is reported only if the UPnP discoverer's global event rediscovers the device, which
 * sets a flag shared by the handler and the polling loop.
 */
using System;
using System.Threading;
using DeviceLibrary.Core;
using DeviceLibrary.Core.CustomEventArgs;
using DeviceLibrary.Win.DeviceInterfaceDiscoverer;
using DeviceLibrary.Win.UPnP;
using Logger.Core;

namespace DeviceLibrary.Win.FirmwareDrivers
{
    internal class FrontierUPnPFirmwareDriver : IFirmwareDriver
    {
        private readonly IUPnPInteraction _upnpInteraction;
        private readonly string _deviceIdentifier;
        /// <summary>
        /// Set by InterfaceDiscovered on the discoverer's thread and read by the polling loop;
        /// cleared at the start of each update.
        /// </summary>
        private bool _deviceFound;
        /// <summary>
        /// Becomes true on the first nonzero progress reading; on failure it chooses between
        /// DeviceLost and NotReady.
        /// </summary>
        private bool _progressDetected;
        private static readonly ILog Logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public event EventHandler<FirmwareUpdateSucceededEventArgs> FirmwareUpdateSucceeded;
        public event EventHandler<FirmwareProgressEventArgs> FirmwareProgessChanged;
        public event EventHandler<FirmwareUpdateFailureEventArgs> FirmwareUpdateFailure;

        public FrontierUPnPFirmwareDriver(string deviceIdentifier, IUPnPInteraction upnpInteraction)
        {
            _deviceIdentifier = deviceIdentifier;
            _upnpInteraction = upnpInteraction;
        }

        void IFirmwareDriver.ApplyFirmware(string path)
        {
            // Requires the injected interaction to be that concrete type; any other type throws
            // InvalidCastException here, before any event is raised.
            var driver = (FrontierUPnPInteraction) _upnpInteraction;

            TaskEx.Run(() => driver.GetIsuState()).ContinueWith(isuStateTask =>
            {
                // Result is read only when the task finished without an exception, because reading
                // it otherwise would throw.
                var exception = isuStateTask.Exception;

                if (exception == null)
                {
                    var isuState = isuStateTask.Result;
                    Logger.InfoFormat("Isu state received - {0}", isuState);

                    switch (isuState)
                    {
                        case FrontierUPnPInteraction.IsuReturnStates.CheckInProgess:
                            ((IFirmwareDriver) this).ApplyFirmware(path);
                            return;
                        case FrontierUPnPInteraction.IsuReturnStates.Idle:
                        case FrontierUPnPInteraction.IsuReturnStates.CheckFailed:
                        case FrontierUPnPInteraction.IsuReturnStates.UpdateNotAvailable:
                            // In these states no update is ready, so the caller gets NotReady
                            // without any progress events.
                            RaiseFirmwareUpdateFailed(FirmwareUpdateFailureEventArgs.ErrorCodes.NotReady);
                            return;
                        case FrontierUPnPInteraction.IsuReturnStates.UpdateAvailable:
                            BeginFirmwareProcess(driver);
                            return;
                        // Any other state ends the continuation without raising an event.
                        default:
                            return;
                    }
                }

                // Reached only when the state query threw.
                Logger.ErrorFormat("Exception occurred during getting isu state - {0}", exception);
                RaiseFirmwareUpdateFailed(FirmwareUpdateFailureEventArgs.ErrorCodes.NotReady);
            });
        }

        private void BeginFirmwareProcess(FrontierUPnPInteraction driver)
        {
            // After the update starts, the handler is subscribed before polling begins, so a
            // rediscovery during the update is caught.
            driver.StartIsuUpdate();

            var percentComplete = 0;
            var firmwareError = false;

            _deviceFound = false;
            _progressDetected = false;

            // This is a static event; the handler stays attached until the unsubscribe after the
            // loops, which runs whether they ended by rediscovery or by error.
            UPnPDeviceInterfaceDiscoverer.GlobalDidDiscoverDevice += InterfaceDiscovered;

            while (!_deviceFound && !firmwareError)
            {
                // Once the second half has reached 100 this waits, checking every 500 ms, until the
                // device is rediscovered.
                if (percentComplete == 100)
                {
                    Thread.Sleep(500);
                    continue;
                }

                // Reset on every outer pass, so each progress run starts from 0.
                int lastKnownProgress = 0;
                int progress = 0;
                int attempts = 0;
                int sameProgressCount = 0;

                while (progress != 100)
                {
                    if (_deviceFound)
                    {
                        break;
                    }

                    // A failed parse leaves progress at 0 and counts an attempt; a successful
                    // parse goes through the stall, phase and scaling checks below.
                    if (int.TryParse(driver.GetIsuProgress(), out progress))
                    {
                        if (lastKnownProgress == progress)
                        {
                            sameProgressCount++;

                            // Any nonzero reading resets sameProgressCount further down, so only
                            // repeated readings of 0 can build it to 100, about 50 seconds of 500
                            // ms sleeps. Only unchanged readings sleep; a changing reading is
                            // polled again at once.
                            if (sameProgressCount >= 100)
                            {
                                Logger.ErrorFormat("Seen [{0}] same progress values, producing error", sameProgressCount);
                                firmwareError = true;
                                break;
                            }

                            Thread.Sleep(500);
                        }

                        // Reaching 100 in the second phase means the whole update is done, so only
                        // the rediscovery is waited for from here on.
                        if (percentComplete == 50 && progress == 100)
                        {
                            percentComplete = 100;
                            //Break out to clean up event handle so we dont get double called
                            break;
                        }

                        // A drop in progress during the first phase means the second run has
                        // begun: with readings 80 then 5, percentComplete becomes 50 and then 50 +
                        // 5/2 = 52.
                        if (lastKnownProgress > progress && percentComplete < 50)
                        {
                            percentComplete = 50;
                        }

                        lastKnownProgress = progress;

                        if (progress != 0)
                        {
                            //Reseting because we need no progress values to be sequential
                            sameProgressCount = 0;

                            if (!_progressDetected)
                            {
                                _progressDetected = true;
                            }

                            var tempComplete = percentComplete;
                            // The first phase halves the reading (40 gives 20) and the second adds
                            // 50 (40 gives 70); integer division drops halves, so 35 gives 17. A
                            // first-phase reading of 100 gives 50 and ends the inner loop, and the
                            // next pass continues with the second phase from 50.
                            percentComplete = (percentComplete < 50) ? progress/2 : 50 + progress/2;

                            // Events fire only when the combined figure changes, and only such a
                            // change clears the parse-failure count.
                            if (tempComplete != percentComplete)
                            {
                                attempts = 0;
                                RaiseFirmwareProgressChanged(percentComplete);
                            }
                        }
                    }
                    else
                    {
                        attempts++;
                        Logger.ErrorFormat("Error calling GetNode occurred - Attempts now at [{0}]", attempts);

                        // Three parse failures with no change in the combined percentage between
                        // them end the update as an error.
                        if (attempts == 3)
                        {
                            firmwareError = true;
                            break;
                        }
                    }
                }
            }

            UPnPDeviceInterfaceDiscoverer.GlobalDidDiscoverDevice -= InterfaceDiscovered;
            // Only whether the device came back is passed on; a firmwareError exit and a run that
            // never found the device both arrive as false.
            FirmwareCompletionHandler(_deviceFound);
        }

        private void InterfaceDiscovered(object sender, InterfaceFoundEventArgs e)
        {
            // Rediscovery of any other device is ignored; only the identifier given at
            // construction counts.
            if (e.DeviceIdentifier.IsEqual(_deviceIdentifier))
            {
                Logger.InfoFormat("Identical device found", new object[] {});
                _deviceFound = true;
            }
        }

        private void FirmwareCompletionHandler(bool state)
        {
            Logger.InfoFormat("Firmware completion handler fired - state [{0}]", state);

            if (state)
            {
                //State will be true if SSP finds the usb device again. On some occasions we have seen 
                //the firmware get ready to be installed then error, but we have still recieved the
                //attached message from onboard usb driver.
                RaiseFirmwareUpdateSucceeded();
                return;
            }

            //No SSP when update succeeded
            RaiseFirmwareUpdateFailed(_progressDetected
                ? FirmwareUpdateFailureEventArgs.ErrorCodes.DeviceLost
                : FirmwareUpdateFailureEventArgs.ErrorCodes.NotReady);
        }

        #region Event Raisers

        private void RaiseFirmwareUpdateSucceeded()
        {
            if (FirmwareUpdateSucceeded != null)
            {
                FirmwareUpdateSucceeded(this, new FirmwareUpdateSucceededEventArgs());
            }
        }

        private void RaiseFirmwareProgressChanged(int progress)
        {
            if (FirmwareProgessChanged != null)
            {
                FirmwareProgessChanged(this, new FirmwareProgressEventArgs(progress));
            }
        }

        private void RaiseFirmwareUpdateFailed(FirmwareUpdateFailureEventArgs.ErrorCodes errorCode)
        {
            if (FirmwareUpdateFailure != null)
            {
                FirmwareUpdateFailure(this, new FirmwareUpdateFailureEventArgs(errorCode));
            }
        }

        #endregion
    }
}
