using System;

namespace SpeakerInformationManager
{
    /// <summary>
    /// EventArgs used in SpeakerInfoServiceAvailableEvent
    /// </summary>
    public class SpeakerInfoPackageErrorEventArgs : EventArgs
    {
    }
}
