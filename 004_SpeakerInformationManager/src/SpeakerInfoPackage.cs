namespace SpeakerInformationManager
{
    #region Usings
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.Runtime.Serialization;
    using System.Security.Cryptography;
    using System.Threading;
    using Concretes;
    using Ionic.Zip;
    using Interfaces;
    using Models;
    using log4net;
    #endregion

    /// <summary>
    /// The speaker info package.
    /// </summary>
    [Serializable]
    public class SpeakerInfoPackage
    {
        #region Constants
        /// <summary>
        /// <see cref="FirmwareMetaDataDictionaries"/>.
        /// </summary>
        internal const string FirmwareArray = "firmware_array";

        /// <summary>
        /// Device image.
        /// </summary>
        public const string DeviceImage = "";

        /// <summary>
        /// Device image background for PnP.
        /// </summary>
        public const string DeviceImagePNPBG = "speaker-type-bg-";

        /// <summary>
        /// Device image for snapshot.
        /// </summary>
        public const string DeviceImagePNPLED = "speaker-type-led-";

        /// <summary>
        /// Device image for help screen.
        /// </summary>
        public const string DeviceImageWhatSpeaker = "what-speaker-";

        /// <summary>
        /// The package version.
        /// </summary>
        public const string PackageVersion = "package_version";

        /// <summary>
        /// The marketing name.
        /// </summary>
        public const string MarketingName = "marketing_name";

        /// <summary>
        /// The series.
        /// </summary>
        public const string Series = "series";

        /// <summary>
        /// The product code.
        /// </summary>
        public const string ProductCode = "ProductCode";

        /// <summary>
        /// The color of the speaker.
        /// </summary>
        public const string Color = "color";

        /// <summary>
        /// The plug type.
        /// </summary>
        public const string PlugType = "plug_type";

        /// <summary>
        /// The image URL.
        /// </summary>
        public const string ImageUrl = "Image_URL";

        /// <summary>
        /// The image version.
        /// </summary>
        public const string ImageVersion = "image_version";

        /// <summary>
        /// The MAC ranges.
        /// </summary>
        public const string MacRanges = "MACRanges";

        /// <summary>
        /// The USB vendor code.
        /// </summary>
        public const string UsbVendorCode = "vendorCode";

        /// <summary>
        /// The USB product code.
        /// </summary>
        public const string UsbProductCode = "productCode";

        /// <summary>
        /// The required firmware version.
        /// </summary>
        public const string RequiredVersion = "req_version";

        /// <summary>
        /// The recommended firmware version.
        /// </summary>
        public const string RecommendedVersion = "min_recommended_version";

        /// <summary>
        /// The connector.
        /// </summary>
        public const string Connector = "connector";

        /// <summary>
        /// The Wac supported or not.
        /// </summary>
        public const string Wac = "wac";

        /// <summary>
        /// The firmware version.
        /// </summary>
        public const string FwVersion = "firmware";

        /// <summary>
        /// The firmware type.
        /// </summary>
        public const string FwType = "update_type";

        /// <summary>
        /// The firmware checksum.
        /// </summary>
        public const string FwChecksum = "checksum";

        /// <summary>
        /// The firmware download.
        /// </summary>
        public const string FwDownload = "firmware_dl";

        public const string FwReleaseNotes = "release_notes";

        /// <summary>
        /// The min required firmware version. Can use this release if their speaker is above..
        /// </summary>
        public const string FwMinVersion = "min_fw_version";

        /// <summary>
        /// The min app version required if their speaker is above..
        /// </summary>
        public const string FwPcAppVersion = "pc_app_version";

        /// <summary>
        /// The firmware URL.
        /// </summary>
        public const string FwUrl = "url";
        #endregion

        #region Non-static variables
        // internal dynamic variables
        /// <summary>
        /// Gets or sets the Metadata.
        /// </summary>
        private Dictionary<string, object> Metadata { get; set; }

        /// <summary>
        /// <see cref="Metadata"/>.
        /// </summary>
        internal Dictionary<string, string>[] FirmwareMetaDataDictionaries { get; private set; }

        /// <summary>
        /// Gets the available state.
        /// </summary>
        public bool IsAvailable { get; private set; }

        // paths to locations
        /// <summary>
        /// The firmware folder.
        /// </summary>
        private string _fwFolder;

        /// <summary>
        /// The images folder.
        /// </summary>
        private string _imagesFolder;

        /// <summary>
        /// The download folder.
        /// </summary>
        private string _downloadFolder;

        /// <summary>
        /// Indicates whether a running file download should be cancelled.
        /// </summary>
        private bool _cancelDownload;

        // MAC details
        /// <summary>
        /// <see cref="_speakerMacRanges"/>.
        /// </summary>
        private readonly List<SpeakerMACRangesModel> _speakerMacRanges;

        /// <summary>
        /// <see cref="_speakerSerialRanges"/>.
        /// </summary>
        private readonly List<SpeakerMACRangesModel> _speakerSerialRanges;

        /// <summary>
        /// The request factory, excluded from serialization.
        /// </summary>
        [NonSerialized]
        private IHttpWebRequestFactory _requestFactory;

        /// <summary>
        /// Gets or sets the request factory.
        /// </summary>
        internal IHttpWebRequestFactory RequestFactory 
        { 
            private get 
            {
                return this._requestFactory;
            }

            set 
            {
                this._requestFactory = value;
            }
        }
        #endregion

        #region Events
        /// <summary>
        /// The speaker info download progress.
        /// </summary>
        public event EventHandler<SpeakerInfoDownloadProgressEventArgs> SpeakerInfoDownloadProgress;

        /// <summary>
        /// The speaker info download error.
        /// </summary>
        public event EventHandler<SpeakerInfoDownloadErrorEventArgs> SpeakerInfoDownloadError;

        /// <summary>
        /// The speaker info download complete.
        /// </summary>
        public event EventHandler<SpeakerInfoDownloadCompleteEventArgs> SpeakerInfoDownloadComplete;

        /// <summary>
        /// The speaker info package available.
        /// </summary>
        public event EventHandler<SpeakerInfoPackageAvailableEventArgs> SpeakerInfoPackageAvailable;
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="SpeakerInfoPackage"/> class.
        /// </summary>
        /// <param name="macRange">
        /// The MAC Range.
        /// </param>
        /// <param name="serialRange">
        /// The serial range.
        /// </param>
        /// <param name="metaData">
        /// The MetaData.
        /// </param>
        /// <param name="requestFactory">
        /// Request factory for HTTP web requests.
        /// </param>
        private SpeakerInfoPackage(string macRange, string serialRange, Dictionary<string, object> metaData, IHttpWebRequestFactory requestFactory = null)
        {
            this.Metadata = metaData;
            // The metadata must contain "firmware_array" as a Dictionary<string,string>[], or the
            // cast or lookup throws.
            this.FirmwareMetaDataDictionaries = (Dictionary<string, string>[])this.Metadata[FirmwareArray];

            this._speakerMacRanges = new List<SpeakerMACRangesModel>();
            this._speakerSerialRanges = new List<SpeakerMACRangesModel>();

            this.RequestFactory = requestFactory ?? new HttpWebRequestFactory();

            // Each comma-separated range must have the form "start-end". A part without a '-'
            // throws IndexOutOfRange.
            var rangesArray = macRange.Split(',').Select(MACRange => MACRange.Split('-')).Select(macRanges => new SpeakerMACRangesModel(macRanges[0], macRanges[1]));
            foreach (var item in rangesArray)
            {
                this._speakerMacRanges.Add(item);
            }

            if (serialRange != null)
            {
                var serialRangesArray = serialRange.Split(',').Select(SerialRange => SerialRange.Split('-')).Select(serialRanges => new SpeakerMACRangesModel(serialRanges[0], serialRanges[1]));
                foreach (var item in serialRangesArray)
                {
                    this._speakerSerialRanges.Add(item);
                }
            }
        }

        /// <summary>
        /// Seralized constructor.
        /// </summary>
        /// <param name="info">
        /// The info.
        /// </param>
        internal SpeakerInfoPackage(SerializationInfo info)
        {
            this._fwFolder = (string)info.GetValue("fwFolder", typeof(string));
            this._imagesFolder = (string)info.GetValue("imagesFolder", typeof(string));
            this._downloadFolder = (string)info.GetValue("downloadFolder", typeof(string));
            
            this._speakerMacRanges = (List<SpeakerMACRangesModel>)info.GetValue("SpeakerMACRanges", typeof(List<SpeakerMACRangesModel>));
            this._speakerSerialRanges = (List<SpeakerMACRangesModel>)info.GetValue("SpeakerSerialRanges", typeof(List<SpeakerMACRangesModel>));

            // FirmwareMetaDataDictionaries and RequestFactory are rebuilt from the restored
            // metadata and a default factory.
            this.Metadata = (Dictionary<string, object>)info.GetValue("MetaData", typeof(Dictionary<string, object>));
            this.FirmwareMetaDataDictionaries = (Dictionary<string, string>[])this.Metadata[FirmwareArray];
            this.RequestFactory = new HttpWebRequestFactory();
            this.IsAvailable = (bool)info.GetValue("IsAvailable", typeof(bool));
        }

        /// <summary>
        /// Serialize class.
        /// </summary>
        /// <param name="info">
        /// The serialization info.
        /// </param>
        public void GetObjectData(SerializationInfo info)
        {
            info.AddValue("fwFolder", this._fwFolder);
            info.AddValue("imagesFolder", this._imagesFolder);
            info.AddValue("downloadFolder", this._downloadFolder);

            info.AddValue("SpeakerMACRanges", this._speakerMacRanges);
            info.AddValue("SpeakerSerialRanges", this._speakerSerialRanges);

            info.AddValue("MetaData", this.Metadata);
            info.AddValue("IsAvailable", this.IsAvailable);
        }

        /// <summary>
        /// The metadata for key.
        /// </summary>
        /// <param name="key">
        /// The key.
        /// </param>
        /// <returns>
        /// Returns the metadata for a key.
        /// </returns>
        public string MetadataForKey(string key)
        {
            object item = null;
            this.Metadata.TryGetValue(key, out item);
            // Missing keys and values that are not strings both come back as an empty string,
            // never null.
            return item as string ?? string.Empty;
        }

        /// <summary>
        /// The get speaker SSID name.
        /// </summary>
        /// <returns>
        /// The name of the speaker SSID.
        /// </returns>
        public string GetSpeakerSSIDName()
        {
            // Spaces in the marketing name become underscores, so "Go Speaker" gives
            // "Go_Speaker_Setup".
            return string.Format("{0}_Setup", this.MetadataForKey(MarketingName).Replace(" ", "_"));
        }

        /// <summary>
        /// Deletes the local cache of information.
        /// </summary>
        public void EmptyCache()
        {
            // The cache root is the folder above fw, that is, <cache>\<ProductCode>. Deleting it
            // also removes images and downloads. _fwFolder must already have been set by
            // FinishedCreation.
            var rootDirectory = this._fwFolder.Substring(0, this._fwFolder.LastIndexOf("\\", StringComparison.OrdinalIgnoreCase));

            try
            {
                Directory.Delete(rootDirectory, true);
            }
            catch (Exception)
            {
                _log.FatalFormat("SpeakerInfoPackage::EmptyCache:: Couldn't clear cache for SIP {0}", this.Metadata[ProductCode]);
            }
        }

        /// <summary>
        /// The fetch firmware.
        /// </summary>
        /// <param name="url">
        /// The URL.
        /// </param>
        /// <param name="checksum">
        /// The checksum.
        /// </param>
        public void FetchFirmware(string url, string checksum)
        {
            if (string.IsNullOrEmpty(url))
            {
                if (this.SpeakerInfoDownloadError != null)
                {
                    this.SpeakerInfoDownloadError(this, new SpeakerInfoDownloadErrorEventArgs(101, string.Empty));
                }
                return;
            }

            _log.InfoFormat("FetchFirmware:: URL - {0}", url);
            // Backslash separators take precedence over '/'. The part kept still begins with the
            // separator, so the resulting path contains a doubled separator.
            var urlSplit = url.Contains(@"\") ? url.LastIndexOf(@"\", StringComparison.Ordinal) : url.LastIndexOf('/');
            var folderSplit = url.Substring(urlSplit);
            var downloadFile = string.Format(CultureInfo.InvariantCulture, @"{0}\{1}", this._downloadFolder, folderSplit);
            var destinationFile = string.Format(CultureInfo.InvariantCulture, @"{0}\{1}", this._fwFolder, folderSplit);

            var downloadParams = new SpeakerDownloadDataModel
                                     {
                                         DownloadFile = downloadFile,
                                         DestinationFile = destinationFile,
                                         DownloadUrl = url,
                                         Firmware = true,
                                         OptionalMethod = downloadLink => CompareHash(downloadLink as string, checksum)
                                     };

            // Kill all processes of DfuFlasher.exe that may be open
            foreach (Process currentProcess in Process.GetProcesses().Where(currentProcess => currentProcess.ProcessName.ToUpperInvariant() == "DFUFLASHER"))
            {
                _log.Info("Killing DFU flasher process");
                currentProcess.Kill();
            }

            // The folder is emptied before the download is queued, so a destination file left from
            // a previous fetch does not short-circuit DownloadFileAsync.
            this.DumpFirmwareFolder();
            ThreadPool.QueueUserWorkItem(this.DownloadFileAsync, downloadParams);
        }

        /// <summary>
        /// Empty the firmware folder.
        /// </summary>
        public void DumpFirmwareFolder()
        {
            var dumped = false;
            try
            {
                Directory.Delete(this._fwFolder, true);
                dumped = true;
            }
            catch
            {
                // One retry after two seconds allows a short-lived file lock to clear.
                Thread.Sleep(2000);
                try
                {
                    Directory.Delete(this._fwFolder, true);
                    dumped = true;
                }
                catch (Exception ex)
                {
                    _log.Fatal("SpeakerInfoPackage::DumpFirmwareFolder:: Unable to remove the fw folder - ex {0}", ex);
                }
            }
            finally
            {
                // After a failed delete, the folder is recreated only if it is already gone,
                // leaving whatever partial contents remain.
                if (dumped || !Directory.Exists(this._fwFolder))
                {
                    Directory.CreateDirectory(this._fwFolder);
                }
            }
        }

        /// <summary>
        /// The count number of firmware updates available.
        /// </summary>
        /// <param name="pFirmware">
        /// The firmware.
        /// </param>
        /// <returns>
        /// The number of updates available.
        /// </returns>
        public int NumberOfFirmwareUpdates(string pFirmware)
        {
            if (string.IsNullOrEmpty(pFirmware))
            {
                return 0;
            }

            int updatesAvailable = 0;

            var plmRequired = false;

            // Anything from " (" onward is removed, so "1.2.3 (beta)" becomes "1.2.3". The cut
            // starts one character before the parenthesis, which assumes a single space precedes
            // it.
            var firmware = pFirmware.IndexOf('(') == -1 ? pFirmware : pFirmware.Substring(0, pFirmware.IndexOf('(') - 1);

            foreach (var currentDict in this.FirmwareMetaDataDictionaries)
            {
                if (CompareFirmwareVersion(firmware, currentDict[FwVersion]) != 1)
                {
                    continue;
                }

                string fwKey;
                currentDict.TryGetValue(FwMinVersion, out fwKey);

                if (!string.IsNullOrEmpty(fwKey))
                {
                    plmRequired = true;
                }

                // After the first counted entry, an entry counts only if its min_fw_version is
                // newer than the installed firmware. An entry with no minimum counts as older
                // under CompareFirmwareVersion, so it is not counted.
                if (updatesAvailable == 0 || CompareFirmwareVersion(firmware, fwKey) == 1)
                {
                    updatesAvailable++;
                }
            }

            // When no newer entry has a min_fw_version, at most one update is reported. For
            // example, three newer entries with no minimum give 1.
            return plmRequired || updatesAvailable <= 0 ? updatesAvailable : 1;
        }

        /// <summary>
        /// The get speaker image.
        /// </summary>
        /// <param name="pImageType">
        /// The type of image to retrieve.
        /// </param>
        /// <returns>
        /// The file path to the speaker image.
        /// </returns>
        public string GetSpeakerImage(string pImageType)
        {
            var imageName = string.Format(CultureInfo.InvariantCulture, "{0}{1}_{2}.png", pImageType, this.MetadataForKey(ProductCode).ToUpperInvariant(), this.MetadataForKey(Color).ToUpperInvariant());

            var imageFile = string.Format(CultureInfo.InvariantCulture, @"{0}\{1}", this._imagesFolder, imageName);

            string image = null;
            if (File.Exists(imageFile))
            {
                image = imageFile;
            }
            else
            {
                _log.InfoFormat("SpeakerInfoPackage::GetSpeakerImage:: Image --{0}-- does not exist", imageName);

                var temporaryFile = string.Format(CultureInfo.InvariantCulture, @"{0}\img{1}_{2}.zip", this._downloadFolder, this.Metadata[ProductCode], this.Metadata[ImageVersion]);
                var parentFolder = Directory.GetParent(Directory.GetParent(this._imagesFolder).FullName);
                var zipSession = string.Format(CultureInfo.InvariantCulture, @"{0}\{1}.zip", parentFolder.FullName, this.Metadata[ProductCode]);
                // An images zip staged in the downloads folder is preferred over a per-product zip
                // kept two levels above the images folder. A download is started only when neither
                // exists, and then this call returns null.
                if (File.Exists(temporaryFile))
                {
                    this.UnpackZipFile(temporaryFile, false);

                    if (File.Exists(imageFile))
                    {
                        _log.Info(@"SpeakerInfoPackage::GetSpeakerImage:: Unpacked image");
                        image = imageFile;
                        // CheckAvailability calls GetSpeakerImage again. A still-missing image can
                        // therefore trigger another unpack or fetch.
                        this.CheckPackageState();
                    }
                }
                else if (File.Exists(zipSession))
                {
                    this.UnpackZipFile(zipSession, false);

                    if (File.Exists(imageFile))
                    {
                        _log.Info(@"SpeakerInfoPackage::GetSpeakerImage:: Unpacked image");
                        image = imageFile;
                        this.CheckPackageState();
                    }
                }
                else
                {
                    _log.Info(@"SpeakerInfoPackage::GetSpeakerImage:: Calling fetch image");
                    this.FetchImage();
                }
            }
            return image;
        }

        /// <summary>
        /// Start asynchronous download of the image.
        /// </summary>
        internal void FetchImage()
        {
            var downloadFile = string.Format(CultureInfo.InvariantCulture, @"{0}\img{1}_{2}.zip", this._downloadFolder, this.Metadata[ProductCode], this.Metadata[ImageVersion]);
            var downloadParams = new SpeakerDownloadDataModel
            {
                DownloadFile = downloadFile,
                DownloadUrl = this.MetadataForKey(ImageUrl),
                Firmware = false
            };

            ThreadPool.QueueUserWorkItem(this.DownloadFileAsync, downloadParams);
        }

        /// <summary>
        /// Set the state as available to use.
        /// </summary>
        /// <param name="available">
        /// The available state.
        /// </param>
        internal void SetAvailable(bool available = true)
        {
            this.IsAvailable = available;
        }

        /// <summary>
        /// Check we have the package, and make the speaker available to use.
        /// </summary>
        private void CheckPackageState()
        {
            if (!this.CheckAvailability())
            {
                return;
            }

            this.SetAvailable();
            this.CallSpeakerInfoPackageAvailable(this);
            _log.Info(@"SpeakerInfoPackage::CheckPackageState:: Called check package state, and made package available");
        }

        /// <summary>
        /// Check that we have all the images for a given speaker.
        /// </summary>
        /// <returns>
        /// Whether we have all images available.
        /// </returns>
        internal bool CheckAvailability()
        {
            var allSpeakerImagesCached = false;

            var productCode = this.MetadataForKey(ProductCode);

            // This loop runs once and exists so that break can leave at the first missing image.
            for (var looper = true; looper; looper = false)
            {
                if (!File.Exists(this.GetSpeakerImage(DeviceImage)))
                {
                    _log.InfoFormat("SpeakerInfoPackage::CheckAvailability:: DeviceImage is EMPTY for {0}", productCode);
                    break;
                }

                if (!File.Exists(this.GetSpeakerImage(DeviceImagePNPBG)))
                {
                    _log.InfoFormat("SpeakerInfoPackage::CheckAvailability:: DeviceImagePNPBG is EMPTY for {0}", productCode);
                    break;
                }

                if (!File.Exists(this.GetSpeakerImage(DeviceImagePNPLED)))
                {
                    _log.InfoFormat("SpeakerInfoPackage::CheckAvailability:: DeviceImagePNPLED is EMPTY for {0}", productCode);
                    break;
                }

                if (!File.Exists(this.GetSpeakerImage(DeviceImageWhatSpeaker)))
                {
                    _log.InfoFormat("SpeakerInfoPackage::CheckAvailability:: DeviceImageWhatSpeaker is EMPTY for {0}", productCode);
                    break;
                }

                // Every image is on disk, whether or not the package is marked available yet, so
                // CheckPackageState can mark it.
                allSpeakerImagesCached = true;
            }

            return allSpeakerImagesCached;
        }

        /// <summary>
        /// Check some folders exist. This is only used when we load from serialization.
        /// </summary>
        /// <param name="cacheLocation">
        /// The cache location.
        /// </param>
        /// <returns>
        /// The assured presence of folders.
        /// </returns>
        internal bool FinishedCreation(string cacheLocation)
        {
            // Folder paths are rebuilt from the current cache location rather than taken from the
            // serialized values, so a moved cache still resolves. The return value is true when
            // any folder had to be created.
            var folderName = string.Format(CultureInfo.InvariantCulture, @"{0}\{1}", cacheLocation, this.Metadata[ProductCode]);

            this._fwFolder = string.Format(CultureInfo.InvariantCulture, @"{0}\fw", folderName);
            this._imagesFolder = string.Format(CultureInfo.InvariantCulture, @"{0}\images", folderName);
            this._downloadFolder = string.Format(CultureInfo.InvariantCulture, @"{0}\downloads", folderName);

            bool creationNeeded;
            var allDirectoriesExist = Directory.Exists(this._fwFolder) && Directory.Exists(this._imagesFolder) && Directory.Exists(this._downloadFolder);

            if (allDirectoriesExist)
            {
                creationNeeded = false;
            }
            else
            {
                try
                {
                    Directory.CreateDirectory(this._fwFolder);
                    Directory.CreateDirectory(this._imagesFolder);
                    Directory.CreateDirectory(this._downloadFolder);
                }
                catch (IOException e)
                {
                    _log.Fatal(e.ToString());
                }

                // This reports true even if creating a folder threw, so a true result does not
                // guarantee the folders exist.
                creationNeeded = true;
            }

            return creationNeeded;
        }

        /// <summary>
        /// The matches MAC sets an initial true, as if is NULL we match too, allowing custom USB data packets to work.
        /// </summary>
        /// <param name="pMac">
        /// The MAC address.
        /// </param>
        /// <param name="pSerial">
        /// The serial number .
        /// </param>
        /// <returns>
        /// The has matched the mac address.
        /// </returns>
        internal bool MatchesMAC(string pMac, string pSerial)
        {
            if (string.IsNullOrEmpty(pMac))
            {
                return false;
            }

            var macSplit = pMac;
            // This starts true, so a package with no MAC ranges matches any non-empty address.
            var macMatched = true;
            // For addresses longer than six characters, the colons are removed and only the part
            // after the first six hex digits is compared. "00:11:22:AB:CD:EF" becomes "ABCDEF".
            if (pMac.Length > 6)
            {
                macSplit = pMac.Replace(":", string.Empty).Substring(6);
            }

            foreach (var mACRange in this._speakerMacRanges)
            {
                try
                {
                    int macConverted = Convert.ToInt32(macSplit, 16);
                    // Range bounds start with a two-character prefix that is stripped before
                    // parsing as hex. An address or bound that cannot be parsed makes that range
                    // count as a non-match.
                    var macRangeStart = Convert.ToInt32(mACRange.StartRange.Substring(2), 16);
                    var macRangeEnd = Convert.ToInt32(mACRange.EndRange.Substring(2), 16);
                    macMatched = macConverted >= macRangeStart && macConverted <= macRangeEnd;
                    if (macMatched)
                    {
                        break;
                    }
                }
                catch
                {
                    macMatched = false;
                }
            }

            // Serial ranges narrow a MAC match and apply only when some are defined. A missing or
            // non-numeric serial is treated as 0.
            if (macMatched && this._speakerSerialRanges.Count > 0)
            {
                var serial = 0;
                if (!string.IsNullOrEmpty(pSerial))
                {
                    int.TryParse(pSerial, out serial);
                }

                foreach (var serialRange in this._speakerSerialRanges)
                {
                    try
                    {
                        int serialRangeStart = Convert.ToInt32(serialRange.StartRange);
                        int serialRangeEnd = Convert.ToInt32(serialRange.EndRange);
                        macMatched = serial >= serialRangeStart && serial <= serialRangeEnd;
                        if (macMatched)
                        {
                            break;
                        }
                    }
                    catch
                    {
                        macMatched = false;
                    }
                }
            }

            return macMatched;
        }

        /// <summary>
        /// Checks if the specified firmware matches our firmware, so we can apply extra details (customer confirmation).
        /// </summary>
        /// <param name="pFirmware">
        /// The firmware to check.
        /// </param>
        /// <returns>
        /// The state of whether ports match.
        /// </returns>
        internal bool MatchesFirmware(string pFirmware)
        {
            var matchedFirmware = false;

            // The result is true when any entry's firmware value exactly equals the given string.
            // No version ordering is involved.
            foreach (var dict in this.FirmwareMetaDataDictionaries.Where(dict => dict[FwVersion] == pFirmware))
            {
                matchedFirmware = true;
            }

            return matchedFirmware;
        }

        /// <summary>
        /// Has the same product code as another object.
        /// </summary>
        /// <param name="pProductCode">
        /// The product code.
        /// </param>
        /// <param name="pColor">
        /// The colour.
        /// </param>
        /// <returns>
        /// A bool value for whether the specified product code matches.
        /// </returns>
        internal bool SameProduct(string pProductCode, string pColor)
        {
            // Both the product code and the colour must match exactly, including case.
            return pProductCode == this.MetadataForKey(ProductCode) && pColor == this.MetadataForKey(Color);
        }

        /// <summary>
        /// Implement the package from the Speaker Package.
        /// </summary>
        /// <param name="color">
        /// The colour.
        /// </param>
        /// <param name="macRange">
        /// The MAC range.
        /// </param>
        /// <param name="serialRange">
        /// The serial range.
        /// </param>
        /// <param name="nodeData">
        /// The node data.
        /// </param>
        /// <param name="request">
        /// If we should peform mock testing, this allows that to happen.
        /// </param>
        /// <returns>
        /// The <see cref="SpeakerInfoPackage"/>.
        /// </returns>
        internal static SpeakerInfoPackage CreateSpeakerPackage(string color, System.Xml.XmlNode macRange, System.Xml.XmlNode serialRange, System.Xml.XmlNode nodeData, IHttpWebRequestFactory request = null)
        {
            var speakerDetails = new Dictionary<string, object>();

            try
            {
                speakerDetails.Add(ProductCode, nodeData.Name);
                speakerDetails.Add(Color, color);
            }
            catch
            {
                return null;
            }

            // most metaData
            foreach (var currentAddition in from System.Xml.XmlNode currentNode in nodeData where currentNode.Name != "images" && currentNode.Name != "mac_ranges" && currentNode.Name != FwDownload select currentNode)
            {
                try
                {
                    // Duplicate element names are skipped silently. "%1$s" placeholders are
                    // rewritten as "{0}" for string.Format.
                    speakerDetails.Add(currentAddition.Name, currentAddition.InnerText.Replace("%1$s", "{0}"));
                }
                catch
                {
                }
            }

            // image url (desktop only)
            foreach (var imageNode in from System.Xml.XmlNode imageNode in (System.Xml.XmlNode)nodeData.SelectSingleNode("images") where imageNode.Attributes["platform"].Value == "desktop" select imageNode)
            {
                speakerDetails.Add(ImageUrl, imageNode.InnerText);
                break;
            }

            var firmwareList = new List<Dictionary<string, string>>();

            // firmware details
            var xmlNodeList = nodeData.SelectNodes(FwDownload);
            if (xmlNodeList != null)
            {
                foreach (System.Xml.XmlElement fwDownload in xmlNodeList)
                {
                    foreach (System.Xml.XmlNode level3 in fwDownload)
                    {
                        // Each child of a firmware_dl element becomes one entry. Its dictionary is
                        // the parent's attributes plus the child's text under "firmware_dl".
                        var parentAttributed = level3.ParentNode?.Attributes?.Cast<System.Xml.XmlAttribute>().ToDictionary(attribute => attribute.Name, attribute => attribute.Value);
                        if (parentAttributed == null)
                        {
                            continue;
                        }
                        parentAttributed.Add(FwDownload, level3.InnerText);
                        firmwareList.Add(parentAttributed);
                    }
                }
            }

            speakerDetails.Add(FirmwareArray, firmwareList.ToArray());

            // A null serial-range node leaves serial matching off.
            return GenerateSpeakerPackage(macRange.InnerText.Trim('\n').Trim(), serialRange?.InnerText.Trim('\n').Trim(), speakerDetails, request);
        }

        /// <summary>
        /// The generate speaker package.
        /// </summary>
        /// <param name="pSpeakerMacRange">
        /// The speaker MAC range.
        /// </param>
        /// <param name="pSerialRange">
        /// The serial range.
        /// </param>
        /// <param name="pSpeakerDetails">
        /// The speaker details.
        /// </param>
        /// <param name="request">
        /// If we should perform mock testing, this allows that to happen.
        /// </param>
        /// <returns>
        /// The <see cref="SpeakerInfoPackage"/>.
        /// </returns>
        internal static SpeakerInfoPackage GenerateSpeakerPackage(string pSpeakerMacRange, string pSerialRange, Dictionary<string, object> pSpeakerDetails, IHttpWebRequestFactory request = null)
        {
            pSpeakerDetails.Add(MacRanges, pSpeakerMacRange);

            return new SpeakerInfoPackage(pSpeakerMacRange, pSerialRange, pSpeakerDetails, request);
        }

        /// <summary>
        /// Sets a value indicating whether the current downloads should be cancelled.
        /// </summary>
        /// <param name="state">
        /// Boolean to indicate whether to cancel or not.
        /// </param>
        public void SetCancelDownload(bool state)
        {
            this._cancelDownload = state;
        }

        /// <summary>
        /// Used to download the images from the new URL;
        /// </summary>
        /// <param name="DownloadParameters">
        /// The download Parameters.
        /// </param>
        private void DownloadFileAsync(object DownloadParameters)
        {
            var proceed = true;

            // Starting a download clears any pending cancel, so SetCancelDownload(true) has no
            // effect on a download that has not started yet.
            this._cancelDownload = false;

            var downloadParams = this.DownloadPreChecks(DownloadParameters);
            if (downloadParams == null)
            {
                return;
            }

            // A destination file that is already in place is reported complete without
            // downloading. Image downloads set no destination, so this check never applies to
            // them.
            if (File.Exists(downloadParams.DestinationFile))
            {
                this.CallSpeakerInfoDownloadComplete(this, downloadParams.DestinationFile);
                proceed = false;
            }

            if (proceed)
            {
                _log.Info("DownloadFileAsync:: Proceed is true, initiating");

                var currentByteCount = 0;

                var returnFile = false;

                try
                {
                    _log.Info("DownloadFileAsync:: Requesting");

                    var webRequester = this.RequestFactory.Create(downloadParams.DownloadUrl);

                    webRequester.ReadWriteTimeout = 60000;

                    _log.Info("DownloadFileAsync:: Getting response");
                    using (var webRequest = webRequester.GetResponse())
                    {
                        // ContentLength is -1 when the server sends no length, and progress then
                        // reports a total of -1. Sizes above int.MaxValue throw.
                        var totalFileSize = Convert.ToInt32(webRequest.ContentLength);

                        using (var responseStream = webRequest.GetResponseStream())
                        {
                            using (var streamToWriteTo = File.Create(downloadParams.DownloadFile))
                            {
                                var inbuffer = new byte[4096];

                                int readSize;
                                do
                                {
                                    // Any value for the SlowDownload app setting adds a 100 ms
                                    // pause for every 4 KB read.
                                    if (System.Configuration.ConfigurationManager.AppSettings["SlowDownload"] != null)
                                    {
                                        Thread.Sleep(100);
                                    }

                                    if (this._cancelDownload)
                                    {
                                        // A cancel is reported as error 300 through the
                                        // null-exception path. The partial file is deleted in
                                        // finalization.
                                        this.ParseResponseForError(null, downloadParams.DownloadUrl);
                                        break;
                                    }

                                    readSize = responseStream.Read(inbuffer, 0, inbuffer.Length);
                                    streamToWriteTo.Write(inbuffer, 0, readSize);

                                    currentByteCount += readSize;

                                    this.CallSpeakerInfoDownloadProgress(this, currentByteCount, totalFileSize);
                                }
                                while (readSize > 0);
                            }
                        }

                        if (!this._cancelDownload)
                        {
                            returnFile = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    this.ParseResponseForError(ex, downloadParams.DownloadUrl);
                    returnFile = false;
                }
                finally
                {
                    this.PerformFinalizationOfDownload(downloadParams, returnFile);
                }
            }
            else
            {
                _log.Info(@"DownloadFileAsync:: Proceed is false");
            }
        }

        /// <summary>
        /// Parse the download for issue.
        /// </summary>
        /// <param name="ex">
        /// The exception class.
        /// </param>
        /// <param name="uri">
        /// The URI.
        /// </param>
        private void ParseResponseForError(Exception ex, string uri)
        {
            _log.FatalFormat("DownloadFileAsync:: Exception occurred : {0}", ex);

            var handled = false;
            if (ex is WebException)
            {
                using (var httpResponse = (HttpWebResponse)(ex as WebException).Response)
                {
                    if (httpResponse == null)
                    {
                        // A WebException without a response, such as a DNS or connection failure,
                        // is reported as 201 with status NotFound. An HTTP error response gives
                        // 200 with the server's status.
                        this.CallSpeakerInfoDownloadError(this, 201, string.Empty, HttpStatusCode.NotFound);
                        handled = true;
                    }
                    else
                    {
                        this.CallSpeakerInfoDownloadError(this, 200, string.Empty, httpResponse.StatusCode);
                        handled = true;
                    }
                }
            }
            else if (ex is UriFormatException)
            {
                _log.FatalFormat("DownloadFileAsync:: URI Exception with URI of - {0}", uri);
            }

            if (handled)
            {
                return;
            }

            if (ex == null)
            {
                _log.Error("DownloadFileAsync:: Download was cancelled");
            }

            // Anything not handled above, including a cancel, a URI format error, or an I/O error,
            // is reported as code 300.
            this.CallSpeakerInfoDownloadError(this, 300, string.Empty, HttpStatusCode.Unused);
        }

        /// <summary>
        /// Conducts the final checks on the download file.
        /// </summary>
        /// <param name="DownloadParams">
        /// The Download Parameters.
        /// </param>
        /// <param name="successful">
        /// The successful state .
        /// </param>
        private void PerformFinalizationOfDownload(SpeakerDownloadDataModel DownloadParams, bool successful)
        {
            // The hash check runs only for downloads that carry an OptionalMethod, which is only
            // firmware downloads.
            if (successful && DownloadParams.OptionalMethod != null && (bool)DownloadParams.OptionalMethod(DownloadParams.DownloadFile) == false)
            {
                successful = false;
                this.CallSpeakerInfoDownloadError(this, 301, DownloadParams.DownloadFile, HttpStatusCode.Unused);
            }

            if (successful && DownloadParams.Firmware)
            {
                // Any file name containing ".zip" is unpacked into fw. Anything else is moved
                // as-is to the destination.
                if (DownloadParams.DownloadFile.Contains(".zip"))
                {
                    this.UnpackZipFile(DownloadParams.DownloadFile, true);
                    this.CallSpeakerInfoDownloadComplete(this, this._fwFolder);
                }
                else
                {
                    File.Move(DownloadParams.DownloadFile, DownloadParams.DestinationFile);
                    this.CallSpeakerInfoDownloadComplete(this, DownloadParams.DestinationFile);
                }
            }
            else if (successful && DownloadParams.Firmware == false)
            {
                this.UnpackZipFile(DownloadParams.DownloadFile, false);
            }
            else
            {
                try
                {
                    File.Delete(DownloadParams.DownloadFile);
                }
                catch
                {
                    _log.Info(@"DownloadFileAsync:: Download unsuccessful, could not delete file");
                }
            }
        }

        /// <summary>
        /// Performs checks on input object for the download.
        /// </summary>
        /// <param name="input">
        /// The input parameters.
        /// </param>
        /// <returns>
        /// Download data.
        /// </returns>
        private SpeakerDownloadDataModel DownloadPreChecks(object input)
        {
            SpeakerDownloadDataModel downloadParams;

            if (input == null)
            {
                this.CallSpeakerInfoDownloadError(this, 101, string.Empty, HttpStatusCode.Unused);
                return null;
            }

            downloadParams = (SpeakerDownloadDataModel)input;

            // An old partial download is removed first. If it is locked, error 404 is raised and
            // the download is abandoned.
            if (File.Exists(downloadParams.DownloadFile))
            {
                try
                {
                    File.Delete(downloadParams.DownloadFile);
                }
                catch
                {
                    this.CallSpeakerInfoDownloadError(this, 404, downloadParams.DownloadFile, HttpStatusCode.Unused);
                    return null;
                }
            }

            return downloadParams;
        }

        /// <summary>
        /// The call speaker download event.
        /// </summary>
        /// <param name="sender">
        /// The object that initiates the event.
        /// </param>
        /// <param name="destinationFile">
        /// The destination file of the event.
        /// </param>
        private void CallSpeakerInfoDownloadComplete(object sender, string destinationFile)
        {
            if (this.SpeakerInfoDownloadComplete != null)
            {
                this.SpeakerInfoDownloadComplete(sender, new SpeakerInfoDownloadCompleteEventArgs(destinationFile));
            }
        }

        /// <summary>
        /// The call speaker download error.
        /// </summary>
        /// <param name="sender">
        /// The sender of the call.
        /// </param>
        /// <param name="errorCode">
        /// The error code raised.
        /// </param>
        /// <param name="description">
        /// A description of the call.
        /// </param>
        /// <param name="status">
        /// The status of the error.
        /// </param>
        private void CallSpeakerInfoDownloadError(object sender, int errorCode, string description = "", HttpStatusCode status = HttpStatusCode.Unused)
        {
            if (this.SpeakerInfoDownloadError != null)
            {
                this.SpeakerInfoDownloadError(sender, new SpeakerInfoDownloadErrorEventArgs(errorCode, description) { ErrorStatus = status });
            }
        }

        /// <summary>
        /// The call speaker download progress.
        /// </summary>
        /// <param name="sender">
        /// The sender of the call.
        /// </param>
        /// <param name="progress">
        /// The progress made during download.
        /// </param>
        /// <param name="fileSize">
        /// The file size during the download.
        /// </param>
        private void CallSpeakerInfoDownloadProgress(object sender, int progress, int fileSize)
        {
            if (this.SpeakerInfoDownloadProgress != null)
            {
                this.SpeakerInfoDownloadProgress(sender, new SpeakerInfoDownloadProgressEventArgs(progress, fileSize));
            }
        }

        /// <summary>
        /// The call speaker package available.
        /// </summary>
        /// <param name="sender">
        /// The sender of the event.
        /// </param>
        private void CallSpeakerInfoPackageAvailable(object sender)
        {
            if (this.SpeakerInfoPackageAvailable != null)
            {
                this.SpeakerInfoPackageAvailable(sender, new SpeakerInfoPackageAvailableEventArgs(this));
            }
        }

        /// <summary>
        /// Unpack the zip file.
        /// </summary>
        /// <param name="pSource">
        /// The source file.
        /// </param>
        /// <param name="pFirmware">
        /// The firmware flag.
        /// </param>
        internal void UnpackZipFile(string pSource, bool pFirmware)
        {
            var success = false;
            try
            {
                // Read in the zip file.
                using (ZipFile zip = ZipFile.Read(pSource))
                {
                    var targetFolder = pFirmware ? this._fwFolder : this._imagesFolder;
                    foreach (var zE in zip)
                    {
                        // Entries whose resolved path leaves the target folder, for example
                        // through "..", are not extracted.
                        if (!IsInsideFolder(targetFolder, zE.FileName))
                        {
                            _log.InfoFormat("SpeakerInfoPackage::UnpackZipFile:: Entry {0} skipped, it points outside {1}", zE.FileName, targetFolder);
                            continue;
                        }

                        var alreadyExtracted = false;
                        var fi = new FileInfo(string.Format(CultureInfo.InvariantCulture, "{0}/{1}", targetFolder, zE.FileName));
                        if (fi.Exists && fi.Length == zE.UncompressedSize)
                        {
                            alreadyExtracted = true;
                        }

                        if (!alreadyExtracted)
                        {
                            zE.Extract(targetFolder, ExtractExistingFileAction.OverwriteSilently);
                        }
                    }
                }

                success = true;
            }
            catch
            {
                // A failed image unpack raises no error. Only firmware failures report 403.
                if (pFirmware)
                {
                    this.CallSpeakerInfoDownloadError(this, 403, pSource, HttpStatusCode.Unused);
                }
            }
            finally
            {
                if (success)
                {
                    // PackageAvailable is raised after every successful unpack, whether of images
                    // or firmware. Only firmware archives are deleted afterwards.
                    this.CallSpeakerInfoPackageAvailable(this);

                    if (pFirmware)
                    {
                        try
                        {
                            File.Delete(pSource);
                        }
                        catch (Exception e)
                        {
                            _log.InfoFormat("SpeakerInfoPackage::UnpackZipFile:: File {0} NOT deleted ex - {1}", pSource, e);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Whether an archive entry name resolves to a location within the given folder.
        /// </summary>
        /// <param name="folder">
        /// The folder the entry is extracted to.
        /// </param>
        /// <param name="entryName">
        /// The entry name from the archive.
        /// </param>
        /// <returns>
        /// True when the entry stays within the folder.
        /// </returns>
        private static bool IsInsideFolder(string folder, string entryName)
        {
            // The trailing separator stops a sibling such as "fw2" from passing as being inside
            // "fw". The comparison ignores case because Windows paths do.
            var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var target = Path.GetFullPath(Path.Combine(folder, entryName));
            return target.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compare the checksum hash versus the check hash from the version file.
        /// </summary>
        /// <param name="inputFile">
        /// The input file.
        /// </param>
        /// <param name="checkSum">
        /// The checksum value from the input file.
        /// </param>
        /// <returns>
        /// Whether the checksum is the same.
        /// </returns>
        private static bool CompareHash(string inputFile, string checkSum)
        {
            var checksumValid = false;

            string returnedHash = string.Empty;

            using (MD5 md5 = MD5.Create())
            {
                using (FileStream inputStreamReader = File.OpenRead(inputFile))
                {
                    var hash = md5.ComputeHash(inputStreamReader);
                    returnedHash = BitConverter.ToString(hash).Replace("-", string.Empty).ToLower(CultureInfo.InvariantCulture);
                }
            }

            if (returnedHash.CompareTo(checkSum) == 0)
            {
                checksumValid = true;
            }

            return checksumValid;
        }

        /// <summary>
        /// Check if there is any firmware available, find the best match for the speaker.
        /// </summary>
        /// <param name="hostFirmware">
        /// The installed firmware.
        /// </param>
        /// <returns>
        /// The <see cref="Dictionary{TKey,TValue}"/>.
        /// </returns>
        public Dictionary<string, string> BestMatchFirmware(string hostFirmware)
        {
            Dictionary<string, string> bestFirmwareUpdate = null;

            foreach (var currentDict in this.FirmwareMetaDataDictionaries)
            {
                // The first entry is always taken as a candidate, even when it is not newer than
                // the host. Every later entry must be newer than the host to replace it.
                if (bestFirmwareUpdate != null && CompareFirmwareVersion(hostFirmware, currentDict[FwVersion]) != 1) 
                {
                    continue;
                }

                string fwKey;
                currentDict.TryGetValue(FwMinVersion, out fwKey);

                // An entry whose min_fw_version is newer than the host is skipped, because the
                // host must first reach that version before the entry can apply.
                if (!string.IsNullOrEmpty(fwKey) && CompareFirmwareVersion(hostFirmware, fwKey) == 1)
                {
                    continue;
                }

                if (bestFirmwareUpdate != null)
                {
                    // The candidate is replaced only by an entry that is newer, so the newest
                    // applicable entry wins.
                    if (CompareFirmwareVersion(bestFirmwareUpdate[FwVersion], currentDict[FwVersion]) == 1)
                    {
                        bestFirmwareUpdate = currentDict;
                    }
                }
                else
                {
                    bestFirmwareUpdate = currentDict;
                }
            }

            // No update is offered when the host firmware is not older than this package's own
            // "firmware" value. That includes a package with no such key, which compares as older
            // than any host version.
            return CompareFirmwareVersion(hostFirmware, this.MetadataForKey(FwVersion)) != 1 ? null : bestFirmwareUpdate;
        }

        /// <summary>
        /// Compare theto firmware values to see which one is greater.
        /// </summary>
        /// <param name="a">
        /// Firmware version to check.
        /// </param>
        /// <param name="b">
        /// Firmware version to compare with.
        /// </param>
        /// <returns>
        /// An integer whether <paramref name="a"/> is a lower version than <paramref name="b"/>.
        /// </returns>
        public static int CompareFirmwareVersion(string a, string b)
        {
            var difference = 0;

            if (string.IsNullOrEmpty(a))
            {
                a = null;
            }

            if (string.IsNullOrEmpty(b))
            {
                b = null;
            }

            // The result is 1 when b is newer than a, -1 when a is newer, and 0 when they are
            // equal. An empty or null a counts as older than any b, so "" against "1.0.0" gives 1.
            if (a == null && b != null)
            {
                return 1;
            }

            if (a != null && b == null)
            {
                return -1;
            }

            if (a == null && b == null)
            {
                return 0;
            }

            // Any letter in either version switches to the segment-by-segment comparison;
            // otherwise both strings must be plain dotted integers, and Convert.ToInt32 throws on
            // anything else.
            if (a.Any(char.IsLetter) || b.Any(char.IsLetter))
            {
                return CompareComplexFirmwareVersion(a, b);
            }

            var aSplit = a.Split('.');
            var bSplit = b.Split('.');

            if (aSplit.Length >= 3 && bSplit.Length >= 3)
            {
                var aFirmwarePrimary = Convert.ToInt32(aSplit[0]);
                var bFirmwarePrimary = Convert.ToInt32(bSplit[0]);

                var aFirmwareSecondary = Convert.ToInt32(aSplit[1]);
                var bFirmwareSecondary = Convert.ToInt32(bSplit[1]);

                var aFirmwareTertiary = Convert.ToInt32(aSplit[2]);
                var bFirmwareTertiary = Convert.ToInt32(bSplit[2]);

                // A higher a gives -1 and a higher b gives 1. For example, "2.1.0" against "2.3.0"
                // returns 1, because b has the greater second part.
                if (aFirmwarePrimary > bFirmwarePrimary)
                {
                    difference = -1;
                }
                else if (aFirmwarePrimary < bFirmwarePrimary)
                {
                    difference = 1;
                }
                else if (aFirmwareSecondary > bFirmwareSecondary)
                {
                    difference = -1;
                }
                else if (aFirmwareSecondary < bFirmwareSecondary)
                {
                    difference = 1;
                }
                else if (aFirmwareTertiary > bFirmwareTertiary)
                {
                    difference = -1;
                }
                else if (aFirmwareTertiary < bFirmwareTertiary)
                {
                    difference = 1;
                }
            }

            return difference;
        }

        /// <summary>
        /// Compares two firmware versions, including all characters from the version for a more complex comparison.
        /// </summary>
        /// <param name="a">
        /// Firmware to check.
        /// </param>
        /// <param name="b">
        /// Firmware  we want to compare.
        /// </param>
        /// <returns>
        /// The firmware version difference.
        /// </returns>
        public static int CompareComplexFirmwareVersion(string a, string b)
        {
            var difference = 0;

            // A leading "v" or "V" is dropped, so "v1.2a" compares as "1.2a".
            if (a.ToLowerInvariant().IndexOf("v", StringComparison.Ordinal) == 0)
            {
                a = a.Substring(1);
            }

            if (b.ToLowerInvariant().IndexOf("v", StringComparison.Ordinal) == 0)
            {
                b = b.Substring(1);
            }

            var aSplit = a.Split('.');
            var bSplit = b.Split('.');

            var aLen = aSplit.Length;
            var bLen = bSplit.Length;

            var len = Math.Max(aLen, bLen);
            int ldx;
            for (ldx = 0; ldx < aLen && ldx < bLen; ldx++)
            {
                var aPart = aSplit[ldx];
                var bPart = bSplit[ldx];

                if (!aPart.Equals(bPart))
                {
                    var aInt = GetLeadingInt(aPart);
                    var bInt = GetLeadingInt(bPart);
                    var aValid = true;
                    var bValid = true;

                    if (aInt == -1)
                    {
                        aValid = false;
                    }

                    if (bInt == -1)
                    {
                        bValid = false;
                    }

                    if (aValid && !bValid)
                    {
                        difference = -1;
                        break;
                    }

                    if (!aValid && bValid)
                    {
                        difference = 1;
                        break;
                    }

                    if (!aValid && !bValid)
                    {
                        // A segment with no leading digits sorts below one that has them. Two such
                        // segments are compared as text in reverse order, so the result keeps the
                        // same sign convention.
                        difference = Math.Sign(string.Compare(bPart, aPart, StringComparison.OrdinalIgnoreCase));
                        break;
                    }

                    if (aInt > bInt)
                    {
                        difference = -1;
                        break;
                    }

                    if (aInt < bInt)
                    {
                        difference = 1;
                        break;
                    }

                    // With equal leading numbers, a plain number is newer than one with a letter
                    // suffix. For example, "3" beats "3b".
                    if (!aPart.Any(char.IsLetter) && bPart.Any(char.IsLetter))
                    {
                        difference = -1;
                        break;
                    }

                    if (aPart.Any(char.IsLetter) && !bPart.Any(char.IsLetter))
                    {
                        difference = 1;
                        break;
                    }

                    if (aPart.Any(char.IsLetter) && bPart.Any(char.IsLetter))
                    {
                        difference = Math.Sign(string.Compare(bPart, aPart, StringComparison.OrdinalIgnoreCase));
                        break;
                    }
                }
            }

            // When all shared segments are equal, the version with more segments is newer. "1.2"
            // against "1.2.1" gives 1.
            if (ldx < len && difference == 0)
            {
                if (aLen < bLen)
                {
                    difference = 1;
                }
                else
                {
                    difference = -1;
                }
            }

            return difference;
        }

        /// <summary>
        /// Get the integer before a string/integer combination.
        /// </summary>
        /// <param name="input">
        /// The input string to check.
        /// </param>
        /// <returns>
        /// The leading integer value.
        /// </returns>
        private static int GetLeadingInt(string input)
        {
            // Dots are kept here, so a segment like "1.2" would make int.Parse throw. Segments
            // reach this method already split on '.'.
            var justNumberString = new string(input.Trim().TakeWhile(c => char.IsDigit(c) || c == '.').ToArray());

            return string.IsNullOrEmpty(justNumberString) ? -1 : int.Parse(justNumberString);
        }

        /// <summary>
        /// Whether the app is high enough version to use the speaker.
        /// </summary>
        /// <param name="input">
        /// The dictionary of inputs.
        /// </param>
        /// <returns>
        /// Whether the app version is high enough.
        /// </returns>
        public static bool AppHighEnoughVersion(Dictionary<string, string> input)
        {
            if (input == null)
            {
                return false;
            }

            bool hasHighEnoughAppVersion;

            var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            var appInfo = FileVersionInfo.GetVersionInfo(assembly.Location);
            var version = appInfo.ProductVersion;
            var split = version.Split('.');

            string pcAppVersion;
            input.TryGetValue(FwPcAppVersion, out pcAppVersion);
            if (!string.IsNullOrEmpty(pcAppVersion))
            {
                hasHighEnoughAppVersion = Convert.ToInt32(split[split.Length - 1]) >= Convert.ToInt32(pcAppVersion);
            }
            else
            {
                hasHighEnoughAppVersion = true;
            }

            return hasHighEnoughAppVersion;
        }

        /// <summary>
        /// The _log.
        /// </summary>
        [NonSerialized]
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
