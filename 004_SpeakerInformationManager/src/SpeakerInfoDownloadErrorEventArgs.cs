using System;

namespace SpeakerInformationManager
{
    /// <summary>
    /// EventArgs used in SpeakerInfoDownloadErrorEvent
    /// Provide error status, error code(same in SpeakerInfoErrorEventArgs) and description
    /// </summary>
    public class SpeakerInfoDownloadErrorEventArgs : SpeakerInfoErrorEventArgs
    {
        /// <summary>
        /// HTTP error status from server where available. This is not guaranteed to return
        /// if there is an issue before the speaker talks to the server.
        /// Please refer to the error code to check for IO/network problems
        /// </summary>
        public System.Net.HttpStatusCode ErrorStatus;

        public SpeakerInfoDownloadErrorEventArgs(int errorCode, string descriptionDetails = "")
        {
            ErrorCode = errorCode;
            FormatErrorDescription(descriptionDetails);
        }
    }
}
