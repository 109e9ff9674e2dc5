using System;

namespace SpeakerInformationManager
{
    /// <summary>
    /// EventArgs used in SpeakerInfoPackageAvailableEvent
    /// Provide currently available SpeakerInfoPackage after XML parsing
    /// </summary>
    public class SpeakerInfoPackageAvailableEventArgs : EventArgs
    {
        /// <summary>
        /// currently available package after XML parsing
        /// This is null if XML does not exist or if XML is corrupted
        /// </summary>
        public SpeakerInfoPackage AvailablePackage { get; private set; }

        /// <summary>
        /// SpeakerInfoPackageAvailableEventArgs constructor
        /// </summary>
        public SpeakerInfoPackageAvailableEventArgs(SpeakerInfoPackage newPackage)
        {
            AvailablePackage = newPackage;
        }
    }
}
