using System;

namespace SpeakerInformationManager
{
    /// <summary>
    /// EventArgs used when returning from the download server
    /// This will provide all the information
    /// </summary>
    internal class SpeakerProfilingEventArgs : EventArgs
    {
        /// <summary>
        /// constructor for SpeakerProfilingEventArgs
        /// </summary>
        /// <param name="successful">success status</param>
        public SpeakerProfilingEventArgs(bool successful)
        {
            Success = successful;
        }

        /// <summary>
        /// Service is available or not, this will indicate most of the information needed to implement the download functionality
        /// </summary>
        internal bool Success;
    }
}
