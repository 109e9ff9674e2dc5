/*
 * Runs a firmware update through the device's firmware driver and turns driver events into
 * IFirmwareProgressCallback calls. ApplyFirmware subscribes three handlers, starts the driver and
 * announces three steps. Progress events are mapped to steps 1 to 3. The success and failure
 * handlers each unsubscribe all three handlers before reporting, and success also records how long
 * the update took.
 */
using System;
using RenviNix.Interfaces;
using DeviceLibrary.Core;
using DeviceLibrary.Core.CustomEventArgs;

namespace RenviNix.Classes
{
    public class SpeakerInterface_ISUFirmwareUpdate : IFirmwareInitiate
    {
        private readonly ISpeakerDevice _device;
        private readonly IFirmwareDriver _driver;
        private IFirmwareProgressCallback _callbackImplementation;
        public SpeakerInterface_ISUFirmwareUpdate(ISpeakerDevice device)
        {
            _device = device;
            // The driver is read once here, so later ApplyFirmware calls use this driver.
            _driver = device.GetFirmwareDriver;
        }
        
        public int FIRMWARE_TYPE
        {
            get
            {
                return 2;
            }
        }

        public DateTime StartTime { get; set; }
        public TimeSpan Duration { get; set; }

        public object SpeakerPackage { get; set; }

        /// <summary>
        /// Handlers are attached before the driver starts so early events are caught. TotalSteps(3)
        /// is sent after ApplyFirmware returns, and the method returns true whatever the driver
        /// does.
        /// </summary>
        public bool ApplyFirmware(string filePath, IFirmwareProgressCallback progressCallback)
        {
            StartTime = System.DateTime.Now;            
            _callbackImplementation = progressCallback;

            _driver.FirmwareProgessChanged += DriverOnFirmwareProgessChanged;
            _driver.FirmwareUpdateFailure += DriverOnFirmwareUpdateFailure;
            _driver.FirmwareUpdateSucceeded += DriverOnFirmwareUpdateSucceeded;

            _driver.ApplyFirmware(filePath);
            
            _callbackImplementation.TotalSteps(3);

            return true;
        }

        /// <summary>
        /// Maps percent to step: below 50 is step 1, 50 to 75 is step 2, and above 75 is step 3.
        /// For example, 60 reports step 2 with progress 60.
        /// </summary>
        private void DriverOnFirmwareProgessChanged(object sender, FirmwareProgressEventArgs e)
        {
            int currentStep;
            if (e.CurrentProgress < 50)
            {
                currentStep = 1;
            }
            else if (e.CurrentProgress <= 75)
            {
                currentStep = 2;
            }
            else
            {
                currentStep = 3;
            }
            _callbackImplementation.FirmwareUpdatingProgress(_device, currentStep, e.CurrentProgress);
        }

        /// <summary>
        /// Unsubscribing first means a later ApplyFirmware does not attach a second copy of each
        /// handler. Only NotReady and DeviceLost map to specific error states; every other code
        /// reports None.
        /// </summary>
        private void DriverOnFirmwareUpdateFailure(object sender, FirmwareUpdateFailureEventArgs e)
        {
            _driver.FirmwareProgessChanged -= DriverOnFirmwareProgessChanged;
            _driver.FirmwareUpdateFailure -= DriverOnFirmwareUpdateFailure;
            _driver.FirmwareUpdateSucceeded -= DriverOnFirmwareUpdateSucceeded;

            switch (e.ErrorCode)
            {
                case FirmwareUpdateFailureEventArgs.ErrorCodes.NotReady:
                    _callbackImplementation.FirmwareError(_device, ErrorStates.DownloadError);
                    break;
                case FirmwareUpdateFailureEventArgs.ErrorCodes.DeviceLost:
                    _callbackImplementation.FirmwareError(_device, ErrorStates.LostDevice);
                    break;
                case FirmwareUpdateFailureEventArgs.ErrorCodes.FirmwareError:
                    _callbackImplementation.FirmwareError(_device, ErrorStates.None);
                    break;
                default:
                    _callbackImplementation.FirmwareError(_device, ErrorStates.None);
                    break;
            }
            
        }

        /// <summary>
        /// Duration is measured from the StartTime set in ApplyFirmware to this event, and it is
        /// set before SpeakerReady is called.
        /// </summary>
        private void DriverOnFirmwareUpdateSucceeded(object sender, FirmwareUpdateSucceededEventArgs e)
        {
            _driver.FirmwareProgessChanged -= DriverOnFirmwareProgessChanged;
            _driver.FirmwareUpdateFailure -= DriverOnFirmwareUpdateFailure;
            _driver.FirmwareUpdateSucceeded -= DriverOnFirmwareUpdateSucceeded;

            Duration = System.DateTime.Now - this.StartTime;
            _callbackImplementation.SpeakerReady(_device);
        }

        public bool PreConditions()
        {
            return true;
        }

        public bool ShouldDownloadFile()
        {
            return false;
        }
    }
}
