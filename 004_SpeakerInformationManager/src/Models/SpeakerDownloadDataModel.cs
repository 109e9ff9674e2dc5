/*
 * Data holder for one download: source URL and file name, destination file, a firmware flag and an
 * optional callback.
 */
using System;

namespace SpeakerInformationManager.Models
{
    class SpeakerDownloadDataModel
    {
        internal string DestinationFile { get; set; }
        internal string DownloadFile { get; set; }
        internal string DownloadUrl { get; set; }
        internal bool Firmware { get; set; }
        internal Func<object,object> OptionalMethod { get; set; }
    }
}
