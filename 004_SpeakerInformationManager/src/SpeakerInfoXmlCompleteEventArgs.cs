using System;

namespace SpeakerInformationManager
{
    /// <summary>
    /// EventArgs used in SpeakerInfoXmlCompleteEvent
    /// This should be a place holder which later on can be used to add additional info
    /// currently no additional info is needed for this EventArgs
    /// </summary>
    public class SpeakerInfoXmlCompleteEventArgs : EventArgs
    {
    }
}
