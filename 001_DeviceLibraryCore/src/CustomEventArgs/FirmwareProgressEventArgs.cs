/*
 * Event data for FirmwareProgessChanged carrying the current progress as an integer that stays
 * read-only after construction.
 */
using System;

namespace DeviceLibrary.Core.CustomEventArgs
{
    public class FirmwareProgressEventArgs : EventArgs
    {
        public int CurrentProgress { get; private set; }

        public FirmwareProgressEventArgs(int currentProgress)
        {
            CurrentProgress = currentProgress;
        }
    }
}
