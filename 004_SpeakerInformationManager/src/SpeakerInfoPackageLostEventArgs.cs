using System;

namespace SpeakerInformationManager
{
    /// <summary>
    /// EventArgs used in SpeakerInfoPackageLostEvent
    /// Provide details for the package lost prop
    /// </summary>
    public class SpeakerInfoPackageLostEventArgs : EventArgs
    {
        /// <summary>
        /// lost package prop
        /// This should be null if XML does not exist. In the case of Corruption, XML will be deleted and on restart this prop will also be null
        /// </summary>
        public SpeakerInfoPackage LostPackage { get; set; }

        /// <summary>
        /// SpeakerInfoPackageLostEventArgs constructor
        /// </summary>
        public SpeakerInfoPackageLostEventArgs(SpeakerInfoPackage package)
        {
            LostPackage = package;
        }
    }
}
