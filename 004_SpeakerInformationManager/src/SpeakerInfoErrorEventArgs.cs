using System;

namespace SpeakerInformationManager
{
    /// <summary>
    /// EventArgs used in SpeakerInfoErrorEvent
    /// This class is intended to be used as base class
    /// Provide all error code Enum
    /// </summary>
    public class SpeakerInfoErrorEventArgs : EventArgs
    {
        /// <summary>
        /// Unknown error. Has to use this value if the code thrown from Speaker Manager does not fit any existing error code
        /// </summary>
        public const int Unknown = 100;

        /// <summary>
        /// No download parameters are set when trying to call download function
        /// </summary>
        public const int NoDownloadParameters = 101;

        /// <summary>
        /// response status from server other than OK
        /// </summary>
        public const int ServerError = 200;

        /// <summary>
        ///  Server is not reachable
        /// </summary>
        public const int ServerUnreachable = 201;

        /// <summary>
        /// download has been interrupted during the process
        /// </summary>
        public const int DownloadInterrupted = 300;

        /// <summary>
        /// file corrupted
        /// </summary>
        public const int DownloadChecksumFailure = 301;

        /// <summary>
        /// IO read error at local file
        /// </summary>
        public const int IOReadError = 400;

        /// <summary>
        /// IO write error at local file
        /// </summary>
        public const int IOWriteError = 401;

        /// <summary>
        /// Out of drive space error
        /// </summary>
        public const int IOOutOfSpaceError = 402;

        /// <summary>
        /// Error in IO secure extraction
        /// </summary>
        public const int IOExtractFailed = 403;

        /// <summary>
        /// Error in IO deletion
        /// </summary>
        public const int IODeleteError = 404;

        /// <summary>
        /// Error in XML parser
        /// </summary>
        public const int XmlParseError = 501;

        /// <summary>
        /// returned SpeakerInformationManager error code
        /// </summary>
        public int ErrorCode { get; protected set; }

        /// <summary>
        /// returned error description
        /// </summary>
        public string ErrorDescription { get; private set; }

        protected void FormatErrorDescription(string descriptionDetails)
        {
            switch (ErrorCode)
            {
                case NoDownloadParameters:
                    ErrorDescription = "No download parameters found";
                    break;
                case ServerError:
                    ErrorDescription = "Server error has occured";
                    break;
                case ServerUnreachable:
                    ErrorDescription = string.Format(System.Globalization.CultureInfo.InvariantCulture, "Server is currently unreachable at URL - {0}", descriptionDetails);
                    break;
                case DownloadInterrupted:
                    ErrorDescription = "The download has been interrupted";
                    break;
                case DownloadChecksumFailure:
                    ErrorDescription = string.Format(System.Globalization.CultureInfo.InvariantCulture, "The file checksum has failed on file - {0}", descriptionDetails);
                    break;
                case IOReadError:
                    ErrorDescription = string.Format(System.Globalization.CultureInfo.InvariantCulture, "IO read error occured at file - {0}", descriptionDetails);
                    break;
                case IOWriteError:
                    ErrorDescription = string.Format(System.Globalization.CultureInfo.InvariantCulture, "IO write error occured at file - {0}", descriptionDetails);
                    break;
                case IOOutOfSpaceError:
                    ErrorDescription = string.Format(System.Globalization.CultureInfo.InvariantCulture, "IO out of space error has occured");
                    break;
                case IOExtractFailed:
                    ErrorDescription = string.Format(System.Globalization.CultureInfo.InvariantCulture, "Error in extracting file - {0}", descriptionDetails);
                    break;
                case IODeleteError:
                    ErrorDescription = string.Format(System.Globalization.CultureInfo.InvariantCulture, "Error in deleting file - {0}", descriptionDetails);
                    break;
                case XmlParseError:
                    ErrorDescription = string.Format(System.Globalization.CultureInfo.InvariantCulture, "Error in parsing XML file - {0}", descriptionDetails);
                    break;
                default:
                    ErrorDescription = "Unknown error has occured";
                    break;
            }
        }
    }
}
