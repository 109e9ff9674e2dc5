/*
 * Serializable pair of MAC strings giving the start and end of a range, both fixed once
 * constructed.
 */
using System;

namespace SpeakerInformationManager.Models
{
    [Serializable]
    class SpeakerMACRangesModel
    {
        internal SpeakerMACRangesModel(string newStart, string newEnd)
        {
            StartRange = newStart;
            EndRange = newEnd;
        }
        public readonly string StartRange;
        public readonly string EndRange;        
    }
}
