using System;

namespace SpeakerInformationManager
{
    /// <summary>
    /// EventArgs used in SpeakerInfoXmlErrorEvent
    /// This will provide details of the error which caused the XML parsing error
    /// </summary>
    public class SpeakerInfoXmlErrorEventArgs : SpeakerInfoErrorEventArgs
    {
        public SpeakerInfoXmlErrorEventArgs(int errorCode, string descriptionDetails = "")
        {
            ErrorCode = errorCode;
            FormatErrorDescription(descriptionDetails);
        }
    }
}
