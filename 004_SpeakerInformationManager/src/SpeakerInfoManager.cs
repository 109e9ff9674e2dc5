using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Xml;
using log4net;
using SpeakerInformationManager.Concretes;
using SpeakerInformationManager.Interfaces;
using SpeakerInformationManager.Profiling;

namespace SpeakerInformationManager
{
    [Serializable]
    public sealed class SpeakerInfoManager : IDisposable
    {
        #region Events
        public static event EventHandler<SpeakerInfoPackageAvailableEventArgs> SpeakerInfoPackageAvailable;
        public static event EventHandler<SpeakerInfoPackageErrorEventArgs> SpeakerInfoPackageError;
        public static event EventHandler<SpeakerInfoPackageLostEventArgs> SpeakerInfoPackageLost;
        public static event EventHandler<SpeakerInfoXmlCompleteEventArgs> SpeakerInfoXmlComplete;
        public static event EventHandler<SpeakerInfoXmlErrorEventArgs> SpeakerInfoXmlError;
        #endregion

        #region Singleton, Members, Properties
        /// <summary>
        /// All cache paths sit under the roaming application-data folder. The si_CacheFolderName
        /// app setting can change the folder name, which defaults to "si_cache".
        /// </summary>
        private static readonly string BwDirectory = string.Format(CultureInfo.InvariantCulture, "{0}\\Ixtemex & Norbetix", Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)));
        public static string CacheBase = string.Format(CultureInfo.InvariantCulture, "{0}\\{1}", BwDirectory, ConfigurationManager.AppSettings["si_CacheFolderName"] ?? "si_cache");
        private static string _firmwareXmlCache = string.Format(CultureInfo.InvariantCulture, "{0}\\firmware.xml", CacheBase);
        private static string _speakerInformationSerializeFile = string.Format(CultureInfo.InvariantCulture, "{0}\\cache.srl", CacheBase);
        private static string _speakerProfileTemp = string.Format(CultureInfo.InvariantCulture, "{0}\\speakerProfile.xml", Path.GetTempPath());
        private static string _firmwareXmlParam;

        private static SpeakerInfoManager _instance;
        public static SpeakerInfoManager Instance
        {
            get { return _instance; }
        }
        #endregion

        #region serialized properties
        /// <summary>
        /// _mappings and _mappingsWFirmware are not written by GetObjectData, so the MAC cache
        /// starts empty after each restore.
        /// </summary>
        private Dictionary<string, SpeakerInfoPackage> _mappings = new Dictionary<string, SpeakerInfoPackage>();
        private readonly Dictionary<string, SpeakerInfoPackage> _mappingsWFirmware = new Dictionary<string, SpeakerInfoPackage>();
        private Dictionary<string, DateTime> _profiledSpeakers = new Dictionary<string, DateTime>();
        private List<SpeakerInfoPackage> _packages = new List<SpeakerInfoPackage>();
        [NonSerialized]
        private readonly Dictionary<string, string> _folderToZipDictionary = new Dictionary<string, string>();
        #endregion

        #region Not Serialized Members
        [NonSerialized]
        private readonly System.Timers.Timer _sendUpProfilingTimer = new System.Timers.Timer(30000D);
        [NonSerialized]
        private readonly object _packagesLock = new object();
        [NonSerialized]
        private readonly ILog _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private bool _cached;
        [NonSerialized]
        private readonly IHttpWebRequestFactory _webRequestFactory;
        #endregion
        #region constructor
        private SpeakerInfoManager(IHttpWebRequestFactory factory = null)
        {
            _log.InfoFormat("BW Directory = {0}", BwDirectory);

            _firmwareXmlCache = string.Format(CultureInfo.InvariantCulture, "{0}\\firmware.xml", CacheBase);
            _speakerInformationSerializeFile = string.Format(CultureInfo.InvariantCulture, "{0}\\cache.srl", CacheBase);
            _speakerProfileTemp = string.Format(CultureInfo.InvariantCulture, "{0}\\speakerProfile.xml", Path.GetTempPath());

            _webRequestFactory = factory ?? new HttpWebRequestFactory();
        }

        /// <summary>
        /// Only the packages and the profiled speakers are restored. The lock, logger, timer and
        /// factory fields keep their defaults here, so they are null. Deserialize copies just these
        /// two lists into the live instance.
        /// </summary>
        private SpeakerInfoManager(SerializationInfo info, StreamingContext ctxt)
        {
            _packages = (List<SpeakerInfoPackage>)info.GetValue("Packages", typeof(List<SpeakerInfoPackage>));
            _profiledSpeakers = (Dictionary<string, DateTime>)info.GetValue("ProfiledSpeakers", typeof(Dictionary<string, DateTime>));
        }
        #endregion
        #region Singleton Initialization
        public static SpeakerInfoManager InstanceInit(Action<SpeakerInfoManager> pFunction = null)
        {
            return InstanceInit(true, pFunction);
        }

        public static SpeakerInfoManager InstanceInit(bool profile, Action<SpeakerInfoManager> pFunction = null)
        {
            return InstanceInit(profile, CacheBase, pFunction);
        }

        public static SpeakerInfoManager InstanceInit(bool profile, string cacheBase, Action<SpeakerInfoManager> function = null)
        {
            return InstanceInit(profile, cacheBase, "", function);
        }

        public static SpeakerInfoManager InstanceInit(bool profile, string cacheBase, string firmwareUrlParams, Action<SpeakerInfoManager> function = null)
        {

            // Only the first call uses the paths, parameters and callback it is given. Later calls
            // return the existing instance.
            if (_instance == null)
            {
                // CacheBase must be set before the constructor runs, because the constructor
                // rebuilds the cache file paths from it.
                CacheBase = cacheBase;
                _firmwareXmlParam = firmwareUrlParams;
                _instance = new SpeakerInfoManager();
                _instance.Deserialize(function);
            }

            // Every call with profile set adds another Elapsed handler. Calling it twice makes
            // each timer tick upload twice.
            if (profile)
            {
                // The timer is one-shot. SendUpProfiling starts it again after each upload, so
                // uploads never overlap.
                _instance._sendUpProfilingTimer.AutoReset = false;
                _instance._sendUpProfilingTimer.Elapsed += _instance.SendUpProfiling;
                _instance._sendUpProfilingTimer.Start();
            }

            return _instance;
        }

        internal static SpeakerInfoManager InstanceInit(bool profile, IHttpWebRequestFactory factory, List<SpeakerInfoPackage> packages, Action<SpeakerInfoManager> function = null)
        {
            if (_instance == null)
            {
                _instance = new SpeakerInfoManager(factory);
                _instance._packages = packages;
            }
            return _instance;
        }
        #endregion
        #region Serializable
        public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {
            info.AddValue("Packages", _packages);
            info.AddValue("ProfiledSpeakers", _profiledSpeakers);
        }

        public void BeginSynchronizing()
        {
            // Serialization runs on the thread pool, so the caller does not wait for the file
            // write.
            ThreadPool.QueueUserWorkItem(Synchronize);
        }

        private void Synchronize(object nullObject)
        {
            // The lock is taken on the manager itself, so serialization never overlaps with a
            // catalogue parse, which locks it too. A Reset before this runs leaves Instance null,
            // so the manager that queued the work is the one written.
            lock (this)
            {
                Serializer.Serialize(_speakerInformationSerializeFile, this);
                _log.Info("SpeakerInfoManager::Synchronize:: Serialization Complete");
            }
        }

        private void Deserialize(Action<SpeakerInfoManager> pFunction = null)
        {
            SpeakerInfoManager si;
            var initialized = true;
            try
            {
                // A missing or unreadable cache file yields null, and the manager then starts
                // empty.
                si = (SpeakerInfoManager)Convert.ChangeType(Serializer.Deserialize(_speakerInformationSerializeFile), typeof(SpeakerInfoManager));
            }
            catch
            {
                si = null;
            }

            if (si != null)
            {
                if (si._packages != null)
                {
                    _instance._packages = si._packages;
                    _instance._profiledSpeakers = si._profiledSpeakers;

                    // Entries are kept unless the stored time is more than seven days in the
                    // future, since the stored time has DateTime.Now subtracted from it. A profile
                    // stamped yesterday gives a negative span and stays.
                    var oldProfiles = _instance._profiledSpeakers.Where(pairs => pairs.Value - DateTime.Now > new TimeSpan(7, 0, 0, 0)).Select(pairs => pairs.Key).ToList();
                    foreach (var oldProfile in oldProfiles)
                    {
                        _instance._profiledSpeakers.Remove(oldProfile);
                    }

                    foreach (var package in _instance._packages)
                    {
                        package.RequestFactory = _webRequestFactory;
                        package.CheckAvailability();
                    }

                    CheckNewFirmwareXml();

                    // Only a successful restore clears the flag. After that the cache folder is
                    // not created, and the restore callback is not invoked.
                    initialized = false;
                    _log.Info("SpeakerInfoManager::Deserialize:: Deserialization Complete");
                }
            }
            else
            {
                CheckNewFirmwareXml();
            }

            // This path runs after a failed restore or a null package list. It makes sure the
            // cache folder exists before the callback is given the instance.
            if (initialized)
            {
                if (!Directory.Exists(CacheBase))
                {
                    Directory.CreateDirectory(CacheBase);
                }

                if (pFunction != null)
                {
                    pFunction(_instance);
                    _log.Info("SpeakerInfoManager::Deserialize:: Initialized Deserialization Complete");
                }
                else
                {
                    _log.Error("SpeakerInfoManager::Deserialize:: Initialized Deserialization Has Failed");
                }
            }
        }
        #endregion
        #region Public Methods
        /// <summary>
        /// Each package is reported lost before the lists are cleared. After this, Instance is null
        /// and InstanceInit builds a new manager.
        /// </summary>
        public void Reset()
        {
            foreach (var package in _packages)
            {
                CallSpeakerPackageLost(this, package);
            }

            _sendUpProfilingTimer.Stop();
            _instance = null;
            _mappings = null;
            _packages = null;
            _profiledSpeakers = null;

            try
            {
                // Only an IOException is caught here. Other failures, such as an access denial,
                // propagate.
                File.Delete(_speakerInformationSerializeFile);
            }
            catch (IOException e)
            {
                _log.FatalFormat("SpeakerInfoManager::Reset:: Could not delete serialize file ex - {0}", e);
            }

            if (Directory.Exists(CacheBase))
            {
                var folders = Directory.GetDirectories(CacheBase);

                foreach (var folder in folders)
                {
                    try
                    {
                        Directory.Delete(folder, true);
                    }
                    catch (IOException e)
                    {
                        _log.FatalFormat("SpeakerInfoManager::Reset:: Unable to remove all directories ex - {0}", e);
                    }
                }
            }
        }

        public SpeakerInfoPackage PackageForMAC(string mac, string firmware, string serial)
        {
            SpeakerInfoPackage package = null;
            lock (_packagesLock)
            {
                // The first package that matches the MAC and serial wins. If its firmware differs,
                // the first other package for the same MAC and serial whose firmware matches takes
                // its place. If none matches, the MAC match is returned.
                foreach (var pack in _packages.Where(c => c.MatchesMAC(mac, serial)))
                {
                    package = pack;

                    _log.DebugFormat("Found package for - {0}", PackageDetails(package));
                    if (!pack.MatchesFirmware(firmware))
                    {
                        _log.DebugFormat("Firmware for - {0} - DON'T MATCH", PackageDetails(package));
                        foreach (var newPack in _packages)
                        {
                            if (newPack != pack && newPack.MatchesMAC(mac, serial) && newPack.MatchesFirmware(firmware))
                            {
                                package = newPack;
                                _log.DebugFormat("Found package updated to - {0}", PackageDetails(package));
                                break;
                            }
                        }
                        break;
                    }

                    _log.DebugFormat("Firmware for - {0} - MATCH", PackageDetails(package));
                    break;
                }
            }
            return package;
        }

        private string PackageDetails(SpeakerInfoPackage pack)
        {
            return string.Format("[{0} {1}]", pack.MetadataForKey("color"), pack.MetadataForKey("ProductCode"));
        }

        private SpeakerInfoPackage PackageForMAC(string mac, string serial)
        {
            SpeakerInfoPackage package = null;
            // Successful lookups are memoised by MAC. A cached entry is returned without checking
            // that the package is still in _packages. Misses are never cached.
            if (_mappings.ContainsKey(mac))
            {
                package = _mappings[mac];
            }
            if (package != null)
            {
                return package;
            }
            lock (_packagesLock)
            {
                foreach (var
                    pack in _packages.Where(c => c.MatchesMAC(mac, serial)))
                {
                    package = pack;

                    _mappings.Add(mac, package);
                    break;
                }
            }
            return package;
        }

        public SpeakerInfoPackage PackageForProductColor(string pProductCode, string pColor = "")
        {

            SpeakerInfoPackage retVal = null;
            foreach (var package in _packages)
            {
                if (package.MetadataForKey("ProductCode") == pProductCode)
                {
                    if (!string.IsNullOrEmpty(pColor))
                    {
                        if (package.MetadataForKey("color") == pColor)
                        {
                            retVal = package;
                            break;
                        }

                        continue;
                    }
                    retVal = package;
                    break;
                }
            }
            return retVal;
        }

        public bool IsInformationAvailable(string mac, string serial)
        {
            var speakerInfoAvaliable = false;
            // Colons are removed, and a full 12-character address is cut to its last 6 characters.
            // For example "00:11:22:AA:BB:CC" becomes "AABBCC". Other lengths are passed on
            // unchanged.
            mac = mac.Replace(":", "");

            if (mac.Length == 12)
            {
                mac = mac.Substring(6);
            }
            if (_packages.Count > 0)
            {
                var package = PackageForMAC(mac, serial);
                speakerInfoAvaliable = package != null && package.IsAvailable;
            }

            return speakerInfoAvaliable;
        }

        public List<SpeakerInfoPackage> AvailablePackages()
        {
            return _packages.Where(package => package.IsAvailable).ToList();
        }

        /// <summary>
        /// Registering the same product twice throws, because the dictionary key already exists.
        /// The zip is used, and its entry removed, when CreateSpeakerPackages next builds that
        /// product.
        /// </summary>
        public void CacheImages(string pProductCode, string pPath)
        {
            var targetPath = string.Format(CultureInfo.InvariantCulture, "{0}\\{1}", CacheBase, pProductCode);
            _folderToZipDictionary.Add(targetPath, pPath);
        }

        public void CacheFirmwareXml(string pPath)
        {
            _log.Info("SpeakerInfoManager::CacheFirmwareXML::");
            if (File.Exists(pPath))
            {
                // A file outside the cache folder is brought in first. It is copied when
                // DevSettings is present, so the source is kept, and moved otherwise. If that
                // fails, the original path is parsed instead.
                if (!pPath.Contains(CacheBase))
                {
                    try
                    {
                        if (ConfigurationManager.AppSettings["DevSettings"] != null)
                        {
                            File.Copy(pPath, _firmwareXmlCache, true);
                        }
                        else
                        {
                            File.Move(pPath, _firmwareXmlCache);
                        }
                        pPath = _firmwareXmlCache;
                    }
                    catch (IOException e)
                    {
                        _log.FatalFormat("SpeakerInfoManager::CacheFirmwareXML:: Unable to perform file operation ex - {0}", e);
                    }
                }

                ParseFirmwareXml(pPath);

                _cached = true;
            }
            else
            {
                CallSpeakerInfoXmlError(this, 400, pPath);
            }

            // A download check still follows, so a newer server catalogue can replace the one just
            // cached.
            CheckNewFirmwareXml();
        }
        public void CheckNewFirmwareXml()
        {
            // When a cached copy exists, the download goes to the temp folder so it can be
            // compared before it replaces the cache. When there is no cached copy, the download is
            // written straight to the cache path.
            var pPath = File.Exists(_firmwareXmlCache) ? string.Format(CultureInfo.InvariantCulture, "{0}\\firmware.xml", Path.GetTempPath()) : _firmwareXmlCache;

            ThreadPool.QueueUserWorkItem(DownloadFirmwareXmlCheckVersion, pPath);
        }
        #endregion
        #region Private Methods

        #region Firmware XML parsing
        private void DownloadFirmwareXmlCheckVersion(object pPath)
        {
            _log.Info("DownloadFirmwareXMLCheckVersion:: Initiating");
            //Download xml to temp check version
            var path = pPath.ToString();
            // There is nothing to compare against on a first run, so a successful download is
            // parsed as it stands.
            if (!File.Exists(_firmwareXmlCache))
            {
                if (DownloadFirmwareXml(path))
                    ParseFirmwareXml(path);
                return;
            }
            var noNew = true;
            if (DownloadFirmwareXml(path))
            {
                if (!File.Exists(_firmwareXmlCache) || !File.Exists(path))
                {
                    _log.Fatal("DownloadFirmwareXMLCheckVersion:: Missing file");
                    return;
                }

                if (CompareXmlVersions(path))
                {
                    if (ParseFirmwareXml(path))
                    {
                        noNew = false;
                        try
                        {
                            // The downloaded file takes the place of the cache only after it has
                            // parsed cleanly. A failed replace is logged, and the packages already
                            // built from the download are kept.
                            File.Replace(path, _firmwareXmlCache, null, false);
                        }
                        catch (IOException ex)
                        {
                            _log.InfoFormat("DownloadFirmwareXMLCheckVersion:: Unable to do replace - ex {0}", ex);
                        }
                    }
                }
            }
            // The cached file is parsed only when no newer file was applied and CacheFirmwareXml
            // has not already parsed one in this run, so the same catalogue is not parsed twice.
            if (noNew && !_cached)
            {
                ParseFirmwareXml(_firmwareXmlCache);
            }
        }

        private bool CompareXmlVersions(string pPath)
        {
            var doc1 = new XmlDocument { XmlResolver = null };
            var doc2 = new XmlDocument { XmlResolver = null };
            var cachedVersion = "";
            var currentVersion = "";

            var retVal = true;

            try
            {
                doc1.Load(_firmwareXmlCache);
            }
            catch (XmlException)
            {
                // A cached file left partial, as by a first download cut short, counts as older.
                return true;
            }
            try
            {
                doc2.Load(pPath);
            }
            catch (Exception)
            {
                _log.Fatal("CompareXmlVersions:: Downloaded Xml is corrupt - Attempting delete");
                try
                {
                    File.Delete(pPath);
                }
                catch (Exception) { }
                return false;
            }
            // doc1 is the cached file and doc2 is the download. In the log lines below, "Current"
            // is the cached version and "Latest" is the downloaded one.
            var nodeCurrent = doc1.SelectNodes("firmwares/version").Item(0);
            var nodeCached = doc2.SelectNodes("firmwares/version").Item(0);
            if (nodeCurrent != null)
                currentVersion = nodeCurrent.InnerText;
            if (nodeCached != null)
                cachedVersion = nodeCached.InnerText;

            _log.InfoFormat("DownloadFirmwareXMLAsync:: Current - {0}", currentVersion);
            _log.InfoFormat("DownloadFirmwareXMLAsync:: Latest  - {0}", cachedVersion);
            doc1 = null;
            doc2 = null;
            // If either version has no dot, the download is treated as newer. An empty or missing
            // version node therefore always brings a re-parse.
            if (!currentVersion.Contains('.') || !cachedVersion.Contains('.'))
                return true;
            var currNumbers = currentVersion.Split('.');
            var cachNumbers = cachedVersion.Split('.');

            // Components are compared by number, a missing one counting as 0, so only a higher
            // downloaded version returns true. A component that isn't a number throws
            // FormatException from Convert.ToInt32. It isn't caught here, so the exception reaches
            // the thread pool caller.
            retVal = false;
            for (var i = 0; i < Math.Max(currNumbers.Length, cachNumbers.Length); i++)
            {
                var currNumber = i < currNumbers.Length ? Convert.ToInt32(currNumbers[i]) : 0;
                var cachNumber = i < cachNumbers.Length ? Convert.ToInt32(cachNumbers[i]) : 0;

                if (currNumber < cachNumber)
                {
                    retVal = true;
                    break;
                }
                if (currNumber != cachNumber)
                {
                    retVal = false;
                    break;
                }
            }
            return retVal;
        }

        private bool DownloadFirmwareXml(string pPath)
        {
            _log.Info("SpeakerInfoManager::DownloadFirmwareXML:: Starting Download");
            var retVal = true;
            try
            {
                var fs = new FirmwareXmlServer(_webRequestFactory);
                if (!string.IsNullOrEmpty(_firmwareXmlParam))
                {
                    fs.SetUrlParam(_firmwareXmlParam);
                }
                var request = fs.GetHttpWebRequest();
                if (request != null)
                {
                    using (var response = request.GetResponse())
                    {
                        using (var stream = response.GetResponseStream())
                        {
                            using (var fileStream = File.Create(pPath))
                            {
                                var buffer = new byte[4096];
                                int bytesRead;
                                do
                                {
                                    bytesRead = stream.Read(buffer, 0, buffer.Length);
                                    fileStream.Write(buffer, 0, bytesRead);
                                } while (bytesRead > 0);
                            }
                        }
                    }
                }
                else
                {
                    CallSpeakerInfoXmlError(this, 201, fs.ServerUrl.AbsoluteUri);
                    retVal = false;
                }
            }
            catch (Exception ex)
            {
                ParseResponseForError(ex);
                retVal = false;
            }
            return retVal;
        }

        internal void ParseResponseForError(Exception ex)
        {
            var error = false;
            if (ex is System.Net.WebException)
            {
                // A WebException with no HTTP response gives 201, and a 404 gives 200. Every other
                // failure, including other HTTP statuses, gives 300.
                var webResponse = ((ex as System.Net.WebException).Response as System.Net.HttpWebResponse);
                if (webResponse == null)
                {
                    CallSpeakerInfoXmlError(this, 201);
                    error = true;
                }
                else if (webResponse.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    CallSpeakerInfoXmlError(this, 200);
                    error = true;
                }
            }
            if (!error)
            {
                CallSpeakerInfoXmlError(this, 300);
            }
            _log.Fatal(ex);
        }

        private bool ParseFirmwareXml(object pXmlDoc)
        {
            _log.Info("ParseFirmwareXML::");
            var retVal = false;
            var pathToXml = pXmlDoc as string;
            var doc = new XmlDocument { XmlResolver = null };
            try
            {
                doc.Load(pathToXml);
            }
            catch
            {
                CallSpeakerInfoXmlError(this, 501, pathToXml);
                return false;
            }
            try
            {
                var speakerNodes = doc.DocumentElement.ChildNodes;
                // The first child of the root must be "version". Otherwise the file is rejected as
                // malformed (501).
                if (speakerNodes[0].Name != "version")
                {
                    CallSpeakerInfoXmlError(this, 501, pathToXml);
                    return false;
                }

                // One parse at a time: a caller's parse and the queued one would otherwise change
                // the package list under each other's loops.
                lock (this)
                {
                    CreateSpeakerPackages(speakerNodes);
                }

                CallSpeakerInfoXmlComplete(this);
                retVal = true;
            }
            catch
            {
                CallSpeakerInfoXmlError(this, 501, pathToXml);
                retVal = false;
            }
            return retVal;
        }

        /// <summary>
        /// A node without mac_ranges stops the whole loop, so products after it are skipped. With
        /// serial_ranges present, a package is made per serial colour node and shares the first MAC
        /// range. Otherwise a package is made per MAC colour node.
        /// </summary>
        private void CreateSpeakerPackages(XmlNodeList speakerNodes)
        {
            var cachedProducts = new List<string>();
            foreach (XmlNode speakerNode in speakerNodes)
            {
                if (speakerNode.Name == "version")
                {
                    continue;
                }
                var macRanges = speakerNode.SelectSingleNode("mac_ranges");

                var serialRanges = speakerNode.SelectSingleNode("serial_ranges");

                if (macRanges == null)
                {
                    CallSpeakerInfoPackageError(this);
                    return;
                }

                XmlNode colorNodeToSend;
                XmlNode rangesNodeToSend;
                bool serialBacked;
                if (serialRanges == null)
                {
                    colorNodeToSend = macRanges;
                    rangesNodeToSend = null;
                    serialBacked = false;
                }
                else
                {
                    colorNodeToSend = serialRanges;
                    rangesNodeToSend = macRanges.FirstChild;
                    serialBacked = true;
                }

                foreach (XmlNode colorNode in colorNodeToSend)
                {
                    var packageExists = false;
                    var updateInformation = false;

                    foreach (var speakerInfoPackage in _packages)
                    {
                        // A package with the same package version, product, colour and image
                        // version that has all its images on disk is reused and announced again,
                        // not rebuilt.
                        if (speakerInfoPackage.MetadataForKey("package_version") == speakerNode.SelectSingleNode("package_version").InnerText &&
                        speakerInfoPackage.MetadataForKey("ProductCode") == speakerNode.Name &&
                        speakerInfoPackage.MetadataForKey("color") == colorNode.Attributes["color"].Value &&
                        speakerInfoPackage.MetadataForKey("image_version") == speakerNode.SelectSingleNode("image_version").InnerText &&
                        speakerInfoPackage.CheckAvailability())
                        {

                            CallSpeakerInfoPackageAvailable(this, new SpeakerInfoPackageAvailableEventArgs(speakerInfoPackage));
                            packageExists = true;
                            break;
                        }
                    }

                    if (!packageExists)
                    {
                        var package = SpeakerInfoPackage.CreateSpeakerPackage(colorNode.Attributes["color"].Value,
                            serialBacked ? rangesNodeToSend : colorNode,
                            serialBacked ? colorNode : null,
                            speakerNode, _webRequestFactory);
                        if (package == null)
                        {
                            CallSpeakerInfoPackageError(this);
                            continue;
                        }
                        var imagePresent = package.FinishedCreation(CacheBase);
                        package.SpeakerInfoPackageAvailable += CallSpeakerInfoPackageAvailable;

                        if (imagePresent)
                        {
                            // Images are fetched or unpacked only for the first colour of a
                            // product in this pass. Later colours of the same product are simply
                            // announced.
                            if (!cachedProducts.Contains(speakerNode.Name))
                            {
                                var test = string.Format(CultureInfo.InvariantCulture, "{0}\\{1}", CacheBase, package.MetadataForKey("ProductCode"));
                                if (!_folderToZipDictionary.ContainsKey(test))
                                {
                                    package.FetchImage();
                                }
                                else
                                {
                                    package.UnpackZipFile(_folderToZipDictionary[test], false);
                                    _folderToZipDictionary.Remove(test);
                                }
                            }
                            else
                            {
                                updateInformation = true;
                            }
                        }
                        else
                        {
                            // If no existing package shares this product and colour, the image is
                            // not fetched. The flag is then set whenever the list is non-empty.
                            foreach (var speakerInfoPackage in _packages)
                            {
                                if (speakerInfoPackage.SameProduct(package.MetadataForKey("ProductCode"), package.MetadataForKey("color")))
                                {
                                    if (speakerInfoPackage.MetadataForKey("image_version") != speakerNode.SelectSingleNode("image_version").InnerText)
                                    {
                                        package.FetchImage();
                                    }
                                    else
                                    {
                                        updateInformation = true;
                                    }
                                    break;
                                }
                                updateInformation = true;
                            }
                        }

                        SpeakerInfoPackage oldPack = null;
                        // The last matching package is the one replaced. Its removal and the add
                        // are done under the package lock, so the MAC lookups never see a
                        // half-updated list.
                        foreach (var speakerInfoPackage in _packages)
                        {
                            if (speakerInfoPackage.SameProduct(package.MetadataForKey("ProductCode"), package.MetadataForKey("color")))
                            {
                                oldPack = speakerInfoPackage;
                            }
                        }

                        if (oldPack != null)
                        {
                            lock (_packagesLock)
                            {
                                _packages.Remove(oldPack);
                                CallSpeakerPackageLost(this, oldPack);
                            }
                        }

                        lock (_packagesLock)
                        {
                            _packages.Add(package);
                        }
                        cachedProducts.Add(speakerNode.Name);



                        if (updateInformation)
                        {
                            CallSpeakerInfoPackageAvailable(this, new SpeakerInfoPackageAvailableEventArgs(package));
                        }
                    }
                }
            }
        }
        #endregion
        #region Profiling
        public void ProfileSpeaker(string pMAC, string pFirmwareVersion)
        {
            var profiler = new Profiler(_speakerProfileTemp, _profiledSpeakers, _webRequestFactory);
            profiler.BeginProfilingSpeaker(pMAC, pFirmwareVersion);
        }

        private void SendUpProfiling(object sender, System.Timers.ElapsedEventArgs e)
        {
            _sendUpProfilingTimer.Stop();

            var profiler = new Profiler(_speakerProfileTemp, _profiledSpeakers, _webRequestFactory);
            profiler.SendUpProfiling(_packages);
            _sendUpProfilingTimer.Start();
        }
        #endregion
        #endregion
        #region Events
        private static void CallSpeakerInfoXmlComplete(object sender)
        {
            if (SpeakerInfoXmlComplete != null)
                SpeakerInfoXmlComplete(sender, (new SpeakerInfoXmlCompleteEventArgs()));
        }

        private static void CallSpeakerInfoXmlError(object sender, int errorCode, string description = "")
        {
            if (SpeakerInfoXmlError != null)
                SpeakerInfoXmlError(sender, (new SpeakerInfoXmlErrorEventArgs(errorCode, description)));
        }

        private static void CallSpeakerInfoPackageAvailable(object sender, SpeakerInfoPackageAvailableEventArgs e)
        {
            // The handler is removed first, so a package raises availability at most once through
            // this path.
            e.AvailablePackage.SpeakerInfoPackageAvailable -= CallSpeakerInfoPackageAvailable;
            e.AvailablePackage.SetAvailable(true);

            if (SpeakerInfoPackageAvailable != null)
                SpeakerInfoPackageAvailable(sender, e);
        }
        private static void CallSpeakerPackageLost(object sender, SpeakerInfoPackage lostPackage)
        {
            if (SpeakerInfoPackageLost != null)
                SpeakerInfoPackageLost(sender, new SpeakerInfoPackageLostEventArgs(lostPackage));
        }
        private static void CallSpeakerInfoPackageError(object sender)
        {
            if (SpeakerInfoPackageError != null)
                SpeakerInfoPackageError(sender, (new SpeakerInfoPackageErrorEventArgs()));
        }
        #endregion

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                _sendUpProfilingTimer.Close();
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
