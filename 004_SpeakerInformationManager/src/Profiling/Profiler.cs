/*
 * Records the MAC and firmware pairs of speakers in a local XML file and later reports the unsent
 * records to the firmware service in one GET request. BeginProfilingSpeaker limits each MAC
 * through the shared profiledSpeakers dictionary, adds a Speaker element through AddToXml, and
 * raises ProfileComplete. SendUpProfiling loads the file and lets CreateProfilingUrl group the
 * unsent records by product code and set their Sent flags. It then sends the request and, on
 * success, saves or deletes the file. Both entry points raise their event with a success flag on
 * every path that returns normally.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Xml;
using SpeakerInformationManager.Concretes;
using SpeakerInformationManager.Interfaces;
using SpeakerInformationManager.Models;
using log4net;

namespace SpeakerInformationManager.Profiling
{
    internal class Profiler
    {
        private readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        internal event EventHandler<SpeakerProfilingEventArgs> ProfileComplete;
        internal event EventHandler<SpeakerProfilingEventArgs> ProfileSentUp;

        private const string Mac = "MAC";
        private const string FirmwareVersion = "FirmwareVersion";
        private const string Sent = "Sent";

        /// <summary>
        /// Path of the profile file: created when missing, deleted when it fails to load or once
        /// every record is sent.
        /// </summary>
        private readonly string _profilingXml;
        /// <summary>
        /// Supplied by the caller and changed in place; maps the full MAC to the last time that
        /// speaker was profiled.
        /// </summary>
        private readonly IDictionary<string, DateTime> _profiledSpeakers;
        
        private readonly IHttpWebRequestFactory _requestFactory;

        internal Profiler(string profilingXml, IDictionary<string, DateTime> profiledSpeakers, IHttpWebRequestFactory factory)
        {
            _profilingXml = profilingXml;
            _profiledSpeakers = profiledSpeakers;
            _requestFactory = factory;
        }

        internal void BeginProfilingSpeaker(string mac, string firmwareVersion)
        {
            // Null dictionary, blank arguments and MACs shorter than six characters are all
            // reported as failure at once.
            if (_profiledSpeakers == null || string.IsNullOrWhiteSpace(firmwareVersion) || string.IsNullOrWhiteSpace(mac) || mac.Length < 6)
            {
                InvokeProfileComplete(false);
                return;
            }

            bool haveNotProfiled = true;

            if (_profiledSpeakers.ContainsKey(mac))
            {
                // A MAC profiled within the last seven days is skipped. For example, three days
                // ago gives 3 > 7 false, so nothing is written and ProfileComplete reports false.
                haveNotProfiled = DateTime.Now.Subtract(_profiledSpeakers[mac]).TotalDays > 7;
            }

            bool result = false;
            if (haveNotProfiled)
            {
                _log.InfoFormat("BeginProfilingSpeaker:: Profiling speaker - {0}", mac);
                try
                {
                    // The timestamp is refreshed even when AddToXml returns false for a duplicate,
                    // which restarts the seven-day wait.
                    result = AddToXml(mac, firmwareVersion);

                    if (_profiledSpeakers.ContainsKey(mac))
                    {
                        _profiledSpeakers[mac] = System.DateTime.Now;
                    }
                    else
                    {
                        _profiledSpeakers.Add(mac, System.DateTime.Now);    
                    }                    
                }
                catch (Exception err)
                {
                    _log.Fatal("BeginProfilingSpeaker:: Error profiling speaker {0}", err);
                    result = false;
                    try
                    {
                        // Any failure removes the file, so the next AddToXml call writes a new
                        // one; a failed delete is only logged.
                        File.Delete(_profilingXml);
                    }
                    catch (Exception)
                    {
                        _log.Fatal("BeginProfilingSpeaker:: Could not remove bad SpeakerProfile.xml");
                    }
                }
            }

            InvokeProfileComplete(result);
        }

        /// <summary>
        /// Returns true only when a new record was saved. A MAC and firmware pair already present
        /// returns false without writing.
        /// </summary>
        private bool AddToXml(string mac, string firmwareVersion)
        {
            if( !File.Exists(_profilingXml) )
            {
                CreateXmlFile();
            }
            var doc = new XmlDocument();

            using (var reader = XmlReader.Create(_profilingXml))
            {
                doc.Load(reader);
            }

            // Null unless the document root is Profiles; AppendChild below would then throw, and
            // BeginProfilingSpeaker catches that.
            XmlNode parentNodes = doc.SelectSingleNode("Profiles");
            XmlElement xmlSpeakerNode = doc.CreateElement("Speaker");
            XmlElement macNode = doc.CreateElement(Mac);
            XmlElement firmwareVersionNode = doc.CreateElement(FirmwareVersion);
            XmlElement sentNode = doc.CreateElement(Sent);

            // MACs longer than six characters lose their colons and keep everything after the
            // sixth character. For example, "00:11:22:AA:BB:CC" becomes "001122AABBCC" and then
            // "AABBCC". A six-character MAC is stored unchanged.
            var strippedMac = mac.Length > 6 ? mac.Replace(":", "").Substring(6) : mac;
            macNode.InnerText = strippedMac;
            firmwareVersionNode.InnerText = firmwareVersion;
            sentNode.InnerText = bool.FalseString;

            foreach( XmlNode node in doc.SelectNodes("Profiles/Speaker") )
            {
                string nodeMac = string.Empty;
                string nodeVersion = string.Empty;
                try
                {
                    // A Speaker without MAC or FirmwareVersion keeps the empty values and can
                    // never match.
                    nodeMac = node.SelectSingleNode("MAC").InnerText;
                    nodeVersion = node.SelectSingleNode("FirmwareVersion").InnerText;
                }
                catch
                {

                }

                if( strippedMac == nodeMac && firmwareVersion == nodeVersion )
                {
                    return false;
                }
            }

            xmlSpeakerNode.AppendChild(macNode);
            xmlSpeakerNode.AppendChild(firmwareVersionNode);
            xmlSpeakerNode.AppendChild(sentNode);
            parentNodes.AppendChild(xmlSpeakerNode);

            // Both stored texts must be non-blank. Otherwise the appended element exists only in
            // memory and is discarded with the document.
            if (!string.IsNullOrWhiteSpace(macNode.InnerText) && !string.IsNullOrWhiteSpace(firmwareVersionNode.InnerText))
            {
                doc.Save(_profilingXml);
                _log.DebugFormat("Profiling for speaker [{0}] successful", mac);
                return true;
            }
            else
            {
                _log.DebugFormat("Profiling for speaker [{0}] unsuccessful", mac);
            }

            return false;
        }

        /// <summary>
        /// Writes a declaration and an empty Profiles root, the shape that AddToXml and
        /// SendUpProfiling query.
        /// </summary>
        private void CreateXmlFile()
        {
            using (XmlWriter writer = XmlWriter.Create(_profilingXml))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("Profiles");
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
        }

        /// <summary>
        /// Sends every record not yet marked sent in a single GET; on success the file is deleted
        /// once every record in it is marked sent, so those records are not sent again.
        /// </summary>
        internal void SendUpProfiling(IEnumerable<SpeakerInfoPackage> packages)
        {
            if( !File.Exists(_profilingXml) )
            {
                InvokeProfileSentUp(false);
                return;
            }

            var xmlDoc = new XmlDocument();
            var result = false;
            var loadFailed = false;
            using (var reader = XmlReader.Create(_profilingXml))
            {
                try
                {
                    xmlDoc.Load(reader);
                }
                catch
                {
                    loadFailed = true;
                }
            }
            // An unparsable file is deleted, but the method goes on with the empty document, from
            // which CreateProfilingUrl takes no records.
            if (loadFailed)
            {
                File.Delete(_profilingXml);
            }

            try
            {
                var url = CreateProfilingUrl(xmlDoc, packages);
                _log.DebugFormat("Profiling Url - [{0}]", url);
                // Only the arrival of a response counts as success. Its body is never read and it
                // is disposed at once, and the return still runs the finally block.
                using (_requestFactory.Create(url).GetResponse())
                {
                    result = true;
                }
                return;
            }
            catch (WebException err)
            {
                _log.FatalFormat("SendUpProfiling:: Exception occured in profiling ex - {0}", err);
            }
            finally
            {
                if( result )
                {
                    try
                    {
                        // Saves the Sent flags before deleting; if the delete fails, the saved
                        // file keeps those records from being sent again. The file is kept while
                        // any record is still unsent.
                        xmlDoc.Save(_profilingXml);
                        // The XPath finds any Profiles child whose Sent text is not True. Records
                        // that matched no package stay False and keep the file.
                        if (xmlDoc.SelectSingleNode("Profiles/*[Sent!='True']") == null)
                        {
                            File.Delete(_profilingXml);
                            _log.Info("SendUpProfiling:: Speaker Profiling success file deleted");
                        }
                    }
                    catch
                    {
                        _log.Fatal("SendUpProfiling:: Speaker Profiling success could not delete file");
                    }
                }
                InvokeProfileSentUp(result);
            }
        }

        /// <summary>
        /// Produces one query parameter per product code that has unsent records, such as
        /// P1=[{"macAddress":"AABBCC","firmwareVersion":"1.0"}]&amp;P2=[...]. As a side effect,
        /// each included record has its Sent flag set to True in xmlDoc, and the caller saves that
        /// only after a successful send.
        /// </summary>
        internal Uri CreateProfilingUrl(XmlDocument xmlDoc, IEnumerable<SpeakerInfoPackage> packages)
        {
            var speakerProfiles = new Dictionary<string, List<SpeakerProfileModel>>();

            // Reuses an array if one was passed; otherwise it materializes the sequence once, so
            // it is not enumerated twice.
            var enumerablePackages = packages as SpeakerInfoPackage[] ?? packages.ToArray();
            // The Where predicate runs for each item as the loop advances, after earlier items
            // have been added, so a repeated product code gets a single list.
            foreach (var package in enumerablePackages.Where(package => !speakerProfiles.ContainsKey(package.MetadataForKey("ProductCode"))))
            {
                speakerProfiles.Add(package.MetadataForKey("ProductCode"),
                                    new List<SpeakerProfileModel>());
            }

            // Each child is expected to carry the Sent, MAC and FirmwareVersion elements that
            // AddToXml writes.
            foreach( XmlNode node in xmlDoc.SelectNodes("Profiles/node()") )
            {
                // Convert.ToBoolean reads "True" and "False" without regard to case, matching the
                // bool.TrueString and FalseString this class writes.
                if( !Convert.ToBoolean( node.SelectSingleNode(Sent).InnerText ) )
                {
                    var profile = new SpeakerProfileModel { macAddress = node.SelectSingleNode(Mac).InnerText, firmwareVersion = node.SelectSingleNode(FirmwareVersion).InnerText };

                    // Matching uses the short MAC stored by AddToXml. A record that matches no
                    // package is skipped and stays unsent.
                    var package = GetPackageFromMac(profile.macAddress, enumerablePackages);

                    if (package != null)
                    {
                        var productCode = package.MetadataForKey("ProductCode");
                        speakerProfiles[productCode].Add(profile);
                        node.SelectSingleNode(Sent).InnerText = bool.TrueString;
                    }
                }
            }

            // Builds a request only to read its final Uri, so the DDSFwXmlOverride and DDSBase
            // settings also decide where profiles go. The new instance uses the default ServerUrl.
            var ddsUrl = new FirmwareXmlServer(_requestFactory).GetHttpWebRequest().RequestUri.AbsoluteUri + "?";
            foreach( var kvp in speakerProfiles.Where(entry=>entry.Value.Count > 0) )
            {
                ddsUrl += string.Format(CultureInfo.InvariantCulture, "{0}=[", kvp.Key);
                foreach( var profile in kvp.Value )
                {
                    ddsUrl += string.Format(CultureInfo.InvariantCulture, "{{\"macAddress\":\"{0}\",\"firmwareVersion\":\"{1}\"}},", profile.macAddress, profile.firmwareVersion);
                }
                // Removes the comma after the last object in this product's array.
                ddsUrl = ddsUrl.Trim(new char[]{','});
                ddsUrl += "]&";
            }

            // Drops the final "&"; with no unsent records, the URL ends in a bare "?".
            return new Uri(ddsUrl.TrimEnd(new[] {'&'}));
        }

        /// <summary>
        /// Returns the first package whose MatchesMAC accepts the MAC, or null when the MAC is null
        /// or empty.
        /// </summary>
        private SpeakerInfoPackage GetPackageFromMac(string mac, IEnumerable<SpeakerInfoPackage> packages)
        {
            if (!string.IsNullOrEmpty(mac))
            {
                return packages.FirstOrDefault(package => package.MatchesMAC(mac, "0"));
            }
            return null;
        }

        /// <summary>
        /// The handlers run synchronously on the calling thread.
        /// </summary>
        private void InvokeProfileComplete(bool success)
        {
            if (ProfileComplete != null)
            {
                ProfileComplete(this, new SpeakerProfilingEventArgs(success));
            }
        }

        private void InvokeProfileSentUp(bool success)
        {
            if (ProfileSentUp != null)
            {
                ProfileSentUp(this, new SpeakerProfilingEventArgs(success));
            }
        }
    }

    /// <summary>
    /// Holds one unsent record while CreateProfilingUrl groups the records by product code.
    /// </summary>
    internal struct SpeakerProfileModel
    {
        internal string macAddress;
        internal string firmwareVersion;
    }
}
