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
