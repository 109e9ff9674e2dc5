/*
 * Drives an over-the-network firmware update of a speaker through the device's own web pages,
 * reporting each stage to an IFirmwareProgressCallback. ApplyFirmware validates the .fw file and
 * hands off to a thread-pool worker, which probes which page answers to decide the device mode.
 * From ADMIN it asks the device to enter update mode and waits for that. It then uploads the file
 * as a multipart POST and confirms it, then polls the status page until the device reports it has
 * finished. A final callback waits for the device to come back on its admin page. The worker,
 * upload and polling steps share the callback, the parsed header and the device's in-progress
 * flag, and each step starts the next one itself.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;

using RenviNix.Interfaces;
using RenviNix.Utils;
using DeviceLibrary.Win;

namespace RenviNix.Classes
{
    /// <summary>
    /// Implements IFirmwareInitiate for the INTERFACE_OTA firmware type; one instance is bound to
    /// one speaker's IP address for its whole life.
    /// </summary>
    public class SpeakerInterface_OTAFirmwareUpdate : IFirmwareInitiate
    {
        /// <summary>
        /// Caps retries in IsDeviceInBSLMode, IsDeviceInAdminMode and the failed-poll count in
        /// FirmwareProgressAsync.
        /// </summary>
        const int RETRY_LIMIT = 5;

        // STEP global 0 - Are you  alive ?
        readonly string STATUS_URI = "";

        // STEP global 1 - Switch device to firmware update mode
        readonly string FIRMWARE_PREPARE_URI = "";

        // STEP global 2 - Are you in update mode
        readonly string FIRMWARE_STATUS_URI = "";

        /// <summary>
        /// Both delegates exist so their methods can be started with BeginInvoke on a pool thread
        /// and finished with EndInvoke in the matching callback, which passes the delegate back as
        /// AsyncState.
        /// </summary>
        private delegate void ApplyFirmwareAsyncDelegate(string filePath);
        private delegate bool FirmwareProgressAsyncDelegate();

        #region Global variables
        readonly private Logger.Core.ILog _log = Logger.Core.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private ISpeakerDevice _speakerDevice;
        private IFirmwareProgressCallback _callbackImplementation;
        /// <summary>
        /// Set only by ApplyFirmware when a path is given, and read only by GetTotalParts; it stays
        /// null if ApplyFirmware is called with a null path.
        /// </summary>
        private FwFileParsing.FwFileHeader _fwHeaderData;
        int IFirmwareInitiate.FIRMWARE_TYPE
        {
            get { return (int)FIRMWARE_TYPE.INTERFACE_OTA; }
        }

        /// <summary>
        /// Set when ApplyFirmware starts, and reset to DateTime.MinValue when the device is already
        /// mid-update; Duration is computed from it once the device is found back in admin mode.
        /// </summary>
        public DateTime StartTime { get; private set; }
        public TimeSpan Duration { get; private set; }

        public object SpeakerPackage { get; set; }

        /// <summary>
        /// Returns false while FirmwareProgressAsync is polling, because that method holds the
        /// device flag true for its whole loop.
        /// </summary>
        public bool ShouldDownloadFile()
        {
            return !_speakerDevice.FirmwareUpdateIsInProgress;
        }
        #endregion

        #region Constructor
        /// <summary>
        /// The three status URIs are built once from the speaker's IP address, so a later change to
        /// that address is not picked up by this instance.
        /// </summary>
        public SpeakerInterface_OTAFirmwareUpdate(ISpeakerDevice speaker)
        {
            _speakerDevice = speaker;
            var speakerUri = "http://" + speaker.IPAddress;

            STATUS_URI = speakerUri + "/1000/status.asp";
            FIRMWARE_STATUS_URI = speakerUri + "/1000/firmware_status.asp";
            FIRMWARE_PREPARE_URI = speakerUri + "/1000/firmware_prepare.asp";
        }

        #endregion

        #region Interface Functions
        // Preconditions
        public bool PreConditions()
        {
            return true;
        }

        /// <summary>
        /// Counts the header sections whose size is above zero, giving 0 to 3; for example BcdSize
        /// 0, BslSize 512 and HostSize 4096 give 2.
        /// </summary>
        private int GetTotalParts()
        {
            var total = 0;
            if (_fwHeaderData.BcdSize > 0)
                total++;
            if (_fwHeaderData.BslSize > 0)
                total++;
            if (_fwHeaderData.HostSize > 0)
                total++;

            return total; 
        }

        /// <summary>
        /// Returns false only when the file fails validation, after reporting FileCorrupt; true
        /// means the work was started, not that the update succeeded, and later errors arrive
        /// through the callback. With a null path, ApplyFirmwareAsync runs directly on the caller's
        /// thread with an empty path, and TotalSteps is not reported.
        /// </summary>
        public bool ApplyFirmware(string filePath, IFirmwareProgressCallback callback)
        {
            _callbackImplementation = callback;
            StartTime = DateTime.Now; 

            // Assume the program knows the firmware already
            if (filePath == null)
            {
                ApplyFirmwareAsync("");
            }
            else
            {
                // The extension test ignores case, so "update.FW" passes; a path with no extension
                // yields an empty string and is rejected.
                var extension = Path.GetExtension(filePath);
                if (!extension.Equals(".fw", StringComparison.InvariantCultureIgnoreCase))
                {
                    _log.Error("ApplyFirmware:: Firmware file does not end in .fw");
                    _callbackImplementation.FirmwareError(_speakerDevice, ErrorStates.FileCorrupt);
                    return false;
                }

                _fwHeaderData = FwFileParsing.ReadFirmwareFile(filePath);

                if (_fwHeaderData == null)
                {
                    _log.Error("ApplyFirmware:: Firmware header data is null");
                    _callbackImplementation.FirmwareError(_speakerDevice, ErrorStates.FileCorrupt);
                    return false;
                }
                _log.InfoFormat("ApplyFirmware:: Speaker device IP address -- {0}", _speakerDevice.IPAddress);
                // Populate UI with the number of steps possible
                _callbackImplementation.TotalSteps(GetTotalParts() + 1); // +1 for APP
                var invoker = new ApplyFirmwareAsyncDelegate(ApplyFirmwareAsync);
                // ApplyFirmware returns as soon as this is queued; ApplyFirmwareAsyncCallback
                // turns any exception thrown by the worker into a FileCorrupt error.
                invoker.BeginInvoke(filePath, ApplyFirmwareAsyncCallback, invoker);
            }
            
            return true;
        }
        #endregion

        #region Private Helpers
        // Must always execute on a separate thread...
        private void ApplyFirmwareAsync(string filePath)
        {
            // STEP 0 - CHECK CURRENT OPERATING MODE
            var currentOperatingMode = GetDeviceCurrentOperatingMode();
            // The mode string comes from GetDeviceCurrentOperatingMode, which yields only "ADMIN",
            // "BSL" or "NA".
            switch (currentOperatingMode)
            {
                // The 5-second pause gives the device time to restart into update mode before
                // IsDeviceInBSLMode probes it, which can add up to 150 more seconds of back-off.
                case "ADMIN":
                    // Tell the device to swap to OTA mode !
                    SwitchDeviceIntoBSLMode();
                    Thread.Sleep(5000);

                    // Keep going until the device is in BSL mode
                    if (IsDeviceInBSLMode())
                    {
                        _log.Info("SwitchDeviceIntoBSLMode:: Now calling speaker rebooting");
                        _callbackImplementation.SpeakerRebooting(_speakerDevice, false);

                        // Program the device
                        UploadFirmwareToDevice(filePath);
                    }
                    else
                    {
                        _log.Error("Device connection timeout, cannot connect to device in Firmware update mode");
                        _callbackImplementation.FirmwareError(_speakerDevice, ErrorStates.LostDevice);
                    }
                    break;
                // Already in update mode: if the status page says an update is running, the upload
                // is skipped and polling starts straight away; a status page that cannot be read
                // counts as not running, so the file is uploaded.
                case "BSL":
                    // Is firmware update in progress
                    if (!FirmwareUpdateInProgress())
                    {
                        UploadFirmwareToDevice(filePath);
                    }
                    else
                    {
                        // Restart the timer
                        StartTime = DateTime.MinValue;
                        var invoker = new FirmwareProgressAsyncDelegate(FirmwareProgressAsync);
                        invoker.BeginInvoke(FirmwareProgressAsyncCallback, invoker);
                    }
                    break;
                // Neither page answered, so the device is reported lost and nothing is uploaded.
                case "NA":
                    _log.Error("ApplyFirmwareAsync:: Current operating mode is NA");
                    _callbackImplementation.FirmwareError(_speakerDevice, ErrorStates.LostDevice);
                    return;
                default:
                    return; // Execution should not get here
            }
        }

        // - (POST) FirmwareDownloadOTA.asp - http://192.168.1.100/goform/formPrepareFirmwareUpdateHandler?FUOption=LAN&button=++++++Ok++++++
        private void SwitchDeviceIntoBSLMode()
        {
            _log.Info("SwitchDeviceIntoBSLMode:: Starting");
            try
            {
                using (WebClient wc = new WebClient())
                {
                    // The following is required by the device....
                    _log.InfoFormat("SwitchDeviceIntoBSLMode:: DownloadString FIRMWARE_PREPARE_URI [{0}]", this.FIRMWARE_PREPARE_URI);
                    wc.DownloadString(FIRMWARE_PREPARE_URI);
                    _log.Info("SwitchDeviceIntoBSLMode:: DownloadString FIRMWARE_PREPARE_URI success");

                    var downloadStringMessage = string.Format("http://" + _speakerDevice.IPAddress + "/goform/formPrepareFirmwareUpdateHandler?FUOption={0}&button={1}", Uri.EscapeDataString("LAN"), Uri.EscapeDataString("++++++Ok++++++"));
                    _log.InfoFormat("SwitchDeviceIntoBSLMode:: DownloadString : {0}", downloadStringMessage);

                    _log.Info("SwitchDeviceIntoBSLMode:: DownloadString downloadStringMessage begin");
                    wc.DownloadString(downloadStringMessage);
                    _log.Info("SwitchDeviceIntoBSLMode:: DownloadString downloadStringMessage success");
                }
            }
            catch (WebException webex)
            {
                // Unfortunately this request necessarily crashes with a 500 error so send it then safely swallow the error
                _log.ErrorFormat("SwitchDeviceIntoBSLMode:: Could not swap to BSL mode ex - {0}", webex);
            }
        }

        /// <summary>
        /// Reads the firmware status page and reports an update as running when the new version is
        /// anything other than "-1.-1", or when progress is neither 0 nor 100. For example, "-1.-1"
        /// with progress 0 gives false, and "-1.-1" with progress 45 gives true. Any failure to
        /// fetch, parse or find a node returns false.
        /// </summary>
        private bool FirmwareUpdateInProgress()
        {
            var xmlResponse = string.Empty;
            try
            {
                using (WebClient wc = new WebClient())
                    xmlResponse = wc.DownloadString(FIRMWARE_STATUS_URI);

                var statusDoc = new XmlDocument();
                // With no resolver, LoadXml fetches no external DTDs or entities.
                statusDoc.XmlResolver = null;
                // Text before the first '<' is cut off so LoadXml sees the root element first; an
                // index of 0 needs no cut, and -1 (no '<') leaves the text as is, so LoadXml
                // throws and false is returned.
                var startElement = xmlResponse.IndexOf("<");
                if (startElement > 0)
                    xmlResponse = xmlResponse.Substring(startElement);

                // Every ampersand is escaped so that bare '&' characters in the device's output do
                // not make LoadXml fail.
                xmlResponse = xmlResponse.Replace("&", "&amp;");

                statusDoc.LoadXml(xmlResponse);

                var version = statusDoc.SelectSingleNode("/Status/new/version").InnerText.Replace("\r\n", "").Trim();
                var progress = int.Parse(statusDoc.SelectSingleNode("/Status/progress/progress").InnerText.Replace("\r\n", "").Trim());

                // If it shows -1.-1 then you are not currently updating
                return !(version.Equals("-1.-1", StringComparison.InvariantCultureIgnoreCase)) || (progress != 0 && progress != 100);
            }
            catch (Exception ex)
            {
                _log.ErrorFormat("FirmwareUpdateInProgress:: Update in progress has failed ex - {0}", ex);
                return false;
            }
        }

        /// <summary>
        /// Loads the prepare page with browser-style headers and default credentials, then hands
        /// the file to UploadFile. True means UploadFile returned without throwing. Errors
        /// UploadFile handles itself are reported there as FileCorrupt, while ones it rethrows
        /// arrive here and are reported as LostDevice.
        /// </summary>
        private bool UploadFirmwareToDevice(string filePath)
        {
            bool isSuccessful;
            string uploadUrl = "http://" + _speakerDevice.IPAddress + "/goform/formPostHandler";
            _log.Info("UploadFirmwareToDevice:: Uploading firmware to device");
            try
            {
                // Required : prepare the webclient for Device authentication
                var initialClicker = new WebClient();
                initialClicker.UseDefaultCredentials = true;
                initialClicker.Headers.Add("Referer", "http://" + _speakerDevice.IPAddress + "/bl_index.asp");
                initialClicker.Headers.Add("Accept", "*/*");
                initialClicker.Headers.Add("Accept-Language", "en-US");
                initialClicker.Headers.Add("Origin", "http://" + _speakerDevice.IPAddress);
                initialClicker.Headers.Add("Accept-Encoding", "gzip, deflate");
                
                _log.Info("UploadFirmwareToDevice:: Downloading string");
                initialClicker.DownloadString(FIRMWARE_PREPARE_URI);

                _log.Info("UploadFirmwareToDevice:: Uploading to device");
                UploadFile(uploadUrl, filePath, UploadProgress, UploadComplete);
                isSuccessful = true;
            }
            catch (Exception ex)
            {
                isSuccessful = false;
                _log.ErrorFormat("UploadFirmwareToDevice:: Issue occurred uploading to device ex - {0}", ex);
                _callbackImplementation.FirmwareError(_speakerDevice, ErrorStates.LostDevice);
            }

            return isSuccessful;
        }
        #endregion

        #region Upload & Progress Functions
        // http://www.codeproject.com/Articles/27750/VB-NET-HTTP-Posting-Multipart-Form-Data
        private void UploadFile(string uploadURL, string filePath, Action<int> progress, Action<bool> uploadComplete)
        {
            _log.Info("UploadFile Begin");
            // Turns off the Expect: 100-continue handshake for every request in the process, not
            // only this one; CreateFirmwareHttpRequest also turns it off on this request's service
            // point.
            ServicePointManager.Expect100Continue = false;
            var httpRequest = CreateFirmwareHttpRequest(uploadURL, "xxManualUploadxx");
            var fileName = Path.GetFileName(filePath);
            string headerTemplate;

            // Using HTTP multipart/form-data (RC 2388)
            headerTemplate =
                "--{0}\r\n" +
                "Content-Disposition: form-data; name=\"appFirmware\"; filename=\"{1}\"\r\n\r\n";

            // Encoding.ASCII replaces any non-ASCII character in the file name with '?'.
            byte[] headerbytes = Encoding.ASCII.GetBytes(string.Format(headerTemplate, "xxManualUploadxx", fileName));
            string templatinoTrailer = "\r\n--{0}--\r\n";
            byte[] trailerBytes = Encoding.ASCII.GetBytes(string.Format(templatinoTrailer, "xxManualUploadxx"));
            var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);

            // Prepares the request
            httpRequest.ContentLength = headerbytes.Length + fileStream.Length + trailerBytes.Length;
            Stream requestStream = httpRequest.GetRequestStream();

            // Write the header
            requestStream.Write(headerbytes, 0, headerbytes.Length);
            // Stream the file in chunks after the header
            _log.Info("UploadFile:: Reading fileStream");
            // The file stream is closed in the finally block whatever happens. On an IOException
            // the request stream is also closed and the exception is rethrown to
            // UploadFirmwareToDevice.
            try
            {
                // This way the files get streamed to the speaker
                WriteRequestStreamBody(fileStream, requestStream, progress);
            }
            catch (IOException ioex)
            {
                _log.ErrorFormat("UploadFile:: Reading fileStream ex - {0}", ioex);
                requestStream.Close();
                requestStream.Dispose();
                throw;
            }
            finally
            {
                fileStream.Close();
                fileStream.Dispose();
            }

            // Write the trailer
            requestStream.Write(trailerBytes, 0, trailerBytes.Length);
            requestStream.Close();
            requestStream.Dispose();

            // Any response body containing "ERROR", in any case, is treated as rejected.
            // Exceptions here, including ones thrown from inside uploadComplete such as a failed
            // confirmation GET, are logged, reported as FileCorrupt and not rethrown.
            WebResponse webResponse = null;
            try
            {
                _log.Info("UploadFile:: Opening WebRequest");
                using (webResponse = httpRequest.GetResponse())
                {
                    var streamResult = new StreamReader(webResponse.GetResponseStream()).ReadToEnd();
                    if (streamResult != null && streamResult.ToUpper().Contains("ERROR"))
                    {
                        uploadComplete(false);
                    }
                    else
                    {
                        uploadComplete(true);
                    }
                }
            }
            catch (Exception ex)
            {
                // Some errors occur partway through so try to catch them here...
                _log.ErrorFormat("UploadFile:: Exception occured ex - {0}", ex);
                _callbackImplementation.FirmwareError(_speakerDevice, ErrorStates.FileCorrupt);
            }
            finally
            {
                if (webResponse != null)
                    webResponse.Close();
                httpRequest = null;
            }
        }

        /// <summary>
        /// Configures the POST for a single long upload: HTTP/1.0 without keep-alive and redirects
        /// allowed. Write buffering is off, so the file streams straight to the socket. The timeout
        /// is 600000 ms.
        /// </summary>
        private HttpWebRequest CreateFirmwareHttpRequest(string uploadUrl, string boundary)
        {
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(uploadUrl);
            httpWebRequest.Method = "POST";
            httpWebRequest.ServicePoint.Expect100Continue = false;
            httpWebRequest.ContentType = string.Format("multipart/form-data; boundary={0}", boundary);
            httpWebRequest.AllowAutoRedirect = true;
            httpWebRequest.Headers.Add("Origin", "http://" + _speakerDevice.IPAddress);
            httpWebRequest.KeepAlive = false;
            httpWebRequest.Timeout = 600000; // 10 minutes....
            httpWebRequest.ProtocolVersion = HttpVersion.Version10;
            httpWebRequest.AllowWriteStreamBuffering = false;
            httpWebRequest.ServicePoint.ConnectionLimit = 24;
            return httpWebRequest;
        }

        /// <summary>
        /// Copies the file in 1024-byte chunks and calls progress only when the whole-number
        /// percentage changes. A 2048-byte file reports 50 and then 100. An empty file reads
        /// nothing, so no percentage is computed and progress is never called. The 100L makes the
        /// multiplication 64-bit, so large files do not overflow int.
        /// </summary>
        private void WriteRequestStreamBody(Stream fileStream, Stream requestStream, Action<int> progress)
        {
            // Used for progress bar updates
            var buffer = new byte[1024];
            var fileLength = fileStream.Length;

            long progressCount = 0;
            int progressPercent = 0;
            
            int readInedx;
            while ((readInedx = fileStream.Read(buffer, 0, buffer.Length)) > 0)
            {
                progressCount += readInedx;
                int calculatedProgressPercent = (int)(100L * progressCount / fileLength);
                if (progressPercent != calculatedProgressPercent)
                {
                    progressPercent = calculatedProgressPercent;
                    progress(progressPercent);
                }
                requestStream.Write(buffer, 0, readInedx);
            }
        }
       
        /// <summary>
        /// Polls the status page every 2 seconds until it has seen finished=YES with progress 100
        /// twice. A failed poll uses up one of the five retries, which are never restored. After
        /// the fifth failure the loop stops quietly if finish was seen at least once; otherwise the
        /// exception is rethrown to FirmwareProgressAsyncCallback. Returns true only if the last
        /// parsed success flag was YES.
        /// </summary>
        private bool FirmwareProgressAsync()
        {
            _log.Info("FirmwareProgressAsync:: Speaker firmware update is now in progress");
            var retryLimit = RETRY_LIMIT;
            var seenFinish = 2; // Try a few times...
            var success = "NO";

            // Holding this flag true makes ShouldDownloadFile return false for the length of the
            // loop.
            _speakerDevice.FirmwareUpdateIsInProgress = true;
            // A 30-second timeout and no caching make each poll a fresh request to the device.
            var webClient = new TimeoutWebClient(30000);
            webClient.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            XmlDocument doc = new XmlDocument();
            // One document is reused; LoadXml replaces its contents on every poll.
            doc.XmlResolver = null;
            while (seenFinish > 0)
            {
                _log.Info("FirmwareProgressAsync:: Checking progress");

                // Wait before looking at the status again
                Thread.Sleep(2000);

                try
                {
                    _log.InfoFormat("FirmwareProgressAsync:: Attempting to download string from {0}", FIRMWARE_STATUS_URI);
                    var update_statusdata_fromserver = webClient.DownloadString(FIRMWARE_STATUS_URI);
                    _log.Debug(update_statusdata_fromserver);
                    var startElement = update_statusdata_fromserver.IndexOf("<");
                    if (startElement > 0)
                        update_statusdata_fromserver = update_statusdata_fromserver.Substring(startElement);

                    update_statusdata_fromserver = update_statusdata_fromserver.Replace("&", "&amp;");

                    _log.Info("FirmwareProgressAsync:: Loading xml");
                    doc.LoadXml(update_statusdata_fromserver);
                    
                    var finished = doc.SelectSingleNode("/Status/progress/finished").InnerText.Replace("\r\n", "").Trim();
                    var progress = doc.SelectSingleNode("/Status/progress/progress").InnerText.Replace("\r\n", "").Trim();
                    success = doc.SelectSingleNode("/Status/progress/success").InnerText.Replace("\r\n", "").Trim();
                    var module = doc.SelectSingleNode("/Status/progress/module");
                    // A missing module node is read as "-1", so the step reported is -1 + 1 = 0;
                    // module "1" is reported as step 2.
                    var currentModule = module != null ? module.InnerText.Replace("\r\n", "").Trim() : "-1";
                    _log.DebugFormat("Finished - {0}\nProgress - {1}\nSuccess - {2}\nModule - {3}", finished, progress, success, currentModule);

                    // int.Parse on a non-numeric module or progress throws into the catch below
                    // and uses up a retry like a network error.
                    _callbackImplementation.FirmwareUpdatingProgress(_speakerDevice, int.Parse(currentModule) + 1, int.Parse(progress));

                    // Wait but wait only if progress = 100 to demonstrate that the updated has completed
                    if (finished.Equals("YES", StringComparison.InvariantCultureIgnoreCase) && int.Parse(progress) == 100)
                    {
                        seenFinish--;
                    }
                }
                catch (Exception ex)
                {
                    _log.ErrorFormat("FirmwareProgressAsync:: Race condition location : attempts left - {0} : seenFinish - {1}", retryLimit, seenFinish);
                    retryLimit--;
                    _log.Error(ex);
                    if (retryLimit <= 0)
                    {
                        // Once finish has been seen the speaker network goes off probably
                        // Need to stop checking
                        if (seenFinish < 2)
                        {
                            _log.Info("Seen finish at least once so safely exiting the loop");
                            break;
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }

            webClient.Dispose();
            _speakerDevice.FirmwareUpdateIsInProgress = false;

            // success holds the value from the last successful parse, or "NO" if no poll ever
            // parsed.
            if (success.Equals("YES", StringComparison.InvariantCultureIgnoreCase))
            {
                _log.Info("Speaker rebooting");
                // Speaker will have rebooted
                _callbackImplementation.SpeakerRebooting(_speakerDevice, true);
                return true;
            }
            else
            {
                _log.Info("Did not detect success flag");
                return false;
            }
        }

        /// <summary>
        /// Called from UploadFile
        /// </summary>
        private void UploadProgress(int progress)
        {
            // Used for progress bar updates
            _callbackImplementation.FirmwareUploading(_speakerDevice, 1, progress);
        }

        /// <summary>
        /// Called from UploadFile
        /// </summary>
        private void UploadComplete(bool success)
        {
            _log.Info("UploadComplete");
            // Upload is successful or failed ?
            if (success)
            {
                using (var webClient = new WebClient())
                {
                    webClient.DownloadString(string.Format("http://" + _speakerDevice.IPAddress + "/goform/formDownloadConfirmationHandler?button={0}", "++++++Ok++++++"));
                }

                // Start polling for update complete
                var invoker = new FirmwareProgressAsyncDelegate(FirmwareProgressAsync);
                invoker.BeginInvoke(FirmwareProgressAsyncCallback, invoker);
            }
            else
            {
                _log.Info("UploadComplete:: Upload has failed - Assumption is this is valid firmware, but the speaker is rejecting it. Occurs on the webpages too");
                _callbackImplementation.FirmwareError(_speakerDevice, ErrorStates.FileCorrupt);
            }
        }
        #endregion

        #region Async Callbacks
        /// <summary>
        /// EndInvoke rethrows anything ApplyFirmwareAsync threw on the pool thread; every such
        /// exception is reported as FileCorrupt.
        /// </summary>
        private void ApplyFirmwareAsyncCallback(IAsyncResult ar)
        {
            // Get the invoking object back
            var invoker = (ApplyFirmwareAsyncDelegate)ar.AsyncState;
            try
            {
                invoker.EndInvoke(ar);
            }
            catch (Exception ex)
            {
                _log.ErrorFormat("ApplyFirmwareAsyncCallback:: Invoker failed {0}", ex);
                _callbackImplementation.FirmwareError(_speakerDevice, ErrorStates.FileCorrupt);
            }
        }

        /// <summary>
        /// When polling returns true, this waits 10 seconds and then checks the admin page. If the
        /// page answers, Duration is recorded and the speaker is reported ready. If not, a ping
        /// tells the two failures apart: a reply gives RespondsPing, no reply gives LostDevice. A
        /// false result or an exception rethrown from polling also gives LostDevice.
        /// </summary>
        private void FirmwareProgressAsyncCallback(IAsyncResult ar)
        {
            // Get the invoking object back
            var invoker = (FirmwareProgressAsyncDelegate)ar.AsyncState;

            try
            {
                // Get the return value; wait here until the other thread is finished (shouldn't sit there for long)
                if (invoker.EndInvoke(ar))
                {
                    // Give the speaker some time to reboot
                    _log.Debug("Sleeping 10 seconds to give speaker time to reboot");
                    Thread.Sleep(10000);
                    _log.Debug("Sleep finished, checking if in Admin mode");

                    // IsDeviceInAdminMode can add up to 150 seconds of back-off on top of its
                    // 30-second request timeouts.
                    if (IsDeviceInAdminMode())
                    {
                        _log.Info("FirmwareProgressAsyncCallback:: Found device in admin mode - Calling speaker ready");
                        Duration = DateTime.Now - StartTime;
                        _callbackImplementation.SpeakerReady(_speakerDevice);
                    }
                    else
                    {
                        bool response;
                        try
                        {
                            _log.Error("FirmwareProgressAsyncCallback:: Did not find device in admin mode - Attempting to ping");
                            Ping pingSender = new Ping();
                            PingReply reply = pingSender.Send(_speakerDevice.IPAddress);
                            // The reply is counted only if it exists, carries an address and has
                            // status Success; an exception from Send counts as no reply.
                            if (reply != null && reply.Address != null && reply.Status == IPStatus.Success)
                            {
                                response = true;
                                _log.DebugFormat("Ping to [{0}] successful", _speakerDevice.IPAddress);
                            }
                            else
                            {
                                response = false;
                                _log.DebugFormat("Ping to [{0}] failure", _speakerDevice.IPAddress);
                            }
                        }
                        catch (Exception ex)
                        {
                            response = false;
                            _log.ErrorFormat("Exception occured {0}", ex);
                        }

                        // Speaker is pingable still - but not switched into Admin mode...Indicates a firmware error !
                        if (response)
                        {
                            _log.Info("FirmwareProgressAsyncCallback:: Device is not in admin mode - But responds to ping");
                            _callbackImplementation.FirmwareError(_speakerDevice, ErrorStates.RespondsPing);
                        }
                        else
                        {
                            _log.Error("FirmwareProgressAsyncCallback:: Device is not in Admin mode - Device connection timeout, cannot connect to device after Firmware upgrade");
                            _callbackImplementation.FirmwareError(_speakerDevice, ErrorStates.LostDevice);
                        }
                    }
                }
                else
                {
                    _log.Error("FirmwareProgressAsyncCallback:: response null");
                    _callbackImplementation.FirmwareError(_speakerDevice, ErrorStates.LostDevice);
                }
            }
            catch (Exception ex)
            {
                _log.ErrorFormat("Exception occured {0}", ex);
                _callbackImplementation.FirmwareError(_speakerDevice, ErrorStates.LostDevice);
            } 
        }
        #endregion

        #region Internal methods

        /// <summary>
        /// Treats any answer from the firmware status page as proof of update mode. Only a
        /// WebException is retried, with waits of 10, 20, 30, 40 and 50 seconds, about 150 seconds
        /// in all before false; the wait also runs after the fifth failure. Other exceptions
        /// propagate to the caller.
        /// </summary>
        private bool IsDeviceInBSLMode()
        {
            var result = false;
            const int loopMax = RETRY_LIMIT;
            int loopcount = 0;
            bool passed = false;
            while (!passed && loopcount < loopMax)
            {
                try
                {
                    using (var wc = new WebClient())
                    {
                        wc.DownloadString(FIRMWARE_STATUS_URI);
                    }
                    result = true;
                    passed = true;
                }
                catch (WebException webex)
                {
                    _log.Error(webex);
                    result = false;
                    passed = false;
                    loopcount++;
                    Thread.Sleep(TimeSpan.FromSeconds(loopcount * 10));
                }
            }
            return result;
        }
        /// <summary>
        /// Same retry pattern against the admin status page, with a 30-second request timeout; each
        /// failure is counted in the log, and the exception itself is logged only on the fifth try.
        /// </summary>
        private bool IsDeviceInAdminMode()
        {
            var result = false;
            var loopcount = 0;
            var passed = false;
            const int loopMax = RETRY_LIMIT;

            while (!passed && loopcount < loopMax)
            {
                try
                {
                    using (var wc = new TimeoutWebClient())
                    {
                        wc.DownloadString(STATUS_URI);
                    }
                    result = true;
                    passed = true;
                }
                catch (WebException webex)
                {
                    _log.ErrorFormat("IsDeviceInAdminMode:: Try {0} of {1}", loopcount + 1, RETRY_LIMIT);
                    result = false;
                    passed = false;
                    loopcount++;
                    if (loopcount == RETRY_LIMIT)
                    {
                        _log.Error(webex);
                    }
                    Thread.Sleep(TimeSpan.FromSeconds(loopcount * 10));
                }
            }
            return result;
        }

        /// <summary>
        /// Infers the mode from which page answers: the admin status page means ADMIN; failing that
        /// with a WebException, the firmware status page means BSL; if both fail, NA. A
        /// non-WebException from the first request propagates to the caller.
        /// </summary>
        private string GetDeviceCurrentOperatingMode()
        {
            using (var wc = new WebClient())
            {
                try
                {
                    wc.DownloadString(STATUS_URI);
                    return "ADMIN";
                }
                catch (WebException webex)
                {
                    _log.Error(webex);
                    try
                    {
                        wc.DownloadString(FIRMWARE_STATUS_URI);
                        return "BSL";
                    }
                    catch (Exception ex)
                    {
                        _log.Error(ex);
                        return "NA";
                    }
                }
            }
        }
        #endregion
    }

    /// <summary>
    /// A WebClient whose Timeout, in milliseconds and 30000 by default, is applied to every request
    /// it creates.
    /// </summary>
    public class TimeoutWebClient : WebClient
    {
        public TimeoutWebClient()
            : this(30000)
        {
        }

        public TimeoutWebClient(int timeout)
        {
            this.Timeout = timeout;
        }

        public int Timeout { get; set; }

        /// <summary>
        /// Every download on this client goes through this override, so changing Timeout between
        /// calls affects the next request.
        /// </summary>
        protected override WebRequest GetWebRequest(Uri address)
        {
            var result = base.GetWebRequest(address);
            if (result != null)
            {
                result.Timeout = this.Timeout;
            }
            return result;
        }
    }
}
