using System;

namespace SpeakerInformationManager
{
    /// <summary>
    /// EventArgs used in SpeakerInfoDownloadCompleteEvent
    /// Provide file location of the successfully downloaded file on local hard drive
    /// </summary>
    public class SpeakerInfoDownloadCompleteEventArgs : EventArgs
    {
        /// <summary>
        /// file location on local hard drive
        /// </summary>
        public string FileLocation { get; private set; }

        /// <summary>
        /// SpeakerInfoDownloadCompleteEventArgs constructor
        /// </summary>
        public SpeakerInfoDownloadCompleteEventArgs(string fileLocation)
        {
            FileLocation = fileLocation;
        }
    }
}
