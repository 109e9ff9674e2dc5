using System;

namespace DeviceLibrary.Core.CustomEventArgs
{
    public class FirmwareUpdateFailureEventArgs : EventArgs
    {
        /// <summary>
        /// Unknown is zero, so a default ErrorCodes value reads as Unknown.
        /// </summary>
        public enum ErrorCodes
        {
            Unknown = 0,
            CouldNotFindFile,
            FirmwareError,
            DeviceLost,
            /// <summary>
            /// The device is not ready to update: it offers no update, its check failed, or it
            /// never showed progress.
            /// </summary>
            NotReady,
        }

        public ErrorCodes ErrorCode { get; private set; }


        /// <summary>
        /// The code cannot change after the args are built.
        /// </summary>
        public FirmwareUpdateFailureEventArgs(ErrorCodes errorCode)
        {
            ErrorCode = errorCode;
        }
    }
}
