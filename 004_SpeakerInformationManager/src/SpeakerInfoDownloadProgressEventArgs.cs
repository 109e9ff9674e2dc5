using System;

namespace SpeakerInformationManager
{
    /// <summary>
    /// EventArgs used in SpeakerInfoDownloadProgressEvent
    /// Provide ongoing download current progress and total file size
    /// </summary>
    public class SpeakerInfoDownloadProgressEventArgs : EventArgs
    {
        /// <summary>
        /// progress for ongoing (could be partial on non-matched events)
        /// </summary>
        public int Progress { get; private set; }

        /// <summary>
        /// total size for the package
        /// </summary>
        public int FileSize { get; private set; }

        /// <summary>
        /// SpeakerInfoDownloadProgressEventArgs constructor
        /// </summary>
        public SpeakerInfoDownloadProgressEventArgs(int progress, int fileSize)
        {
            Progress = progress;
            FileSize = fileSize;
        }
    }
}
