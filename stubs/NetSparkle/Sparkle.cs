// Stand-in for AppLimit.NetSparkle's Sparkle (the app updater, not served): only what the program
// calls. The profile details gathered through AddExtraInfoToProfile go with the appcast request as
// a JSON object in its body; the appcast (RSS, one <item> per release, each with an <enclosure>
// carrying sparkle:version and the download url) is read and its newest release compared with the
// installed version. The request comes from the program (AppUpdateServer.GetHttpWebRequest), so
// the DDS settings decide where it goes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace AppLimit.NetSparkle
{
    /// <summary>One release named in the appcast.</summary>
    public class AppCastItem
    {
        public Version Version { get; set; }
        public string Title { get; set; }
        public string DownloadLink { get; set; }
    }

    public class UpdateDetectedEventArgs : EventArgs
    {
        public UpdateDetectedEventArgs(AppCastItem latestVersion)
        {
            LatestVersion = latestVersion;
        }

        public AppCastItem LatestVersion { get; private set; }
    }

    public class Sparkle
    {
        private static readonly XNamespace SparkleNamespace = "http://www.andymatuschak.org/xml-namespaces/sparkle";

        private readonly Func<HttpWebRequest> _appcastRequest;
        private readonly Version _installedVersion;
        private readonly Dictionary<string, string> _profile = new Dictionary<string, string>();

        /// <param name="appcastRequest">Builds the request for the appcast (address, method, headers).</param>
        /// <param name="installedVersion">The running program's version.</param>
        public Sparkle(Func<HttpWebRequest> appcastRequest, Version installedVersion)
        {
            _appcastRequest = appcastRequest;
            _installedVersion = installedVersion;
        }

        /// <summary>Raised by CheckForUpdate when the appcast offers a newer version.</summary>
        public event EventHandler<UpdateDetectedEventArgs> UpdateDetected;

        /// <summary>A repeated key keeps the last value given.</summary>
        public void AddExtraInfoToProfile(string key, string value)
        {
            lock (_profile)
            {
                _profile[key] = value;
            }
        }

        /// <summary>
        /// Sends the profile with the appcast request and returns the newest release when it is newer
        /// than the installed version (raising UpdateDetected), else null. Network and format errors
        /// are thrown to the caller.
        /// </summary>
        public AppCastItem CheckForUpdate()
        {
            HttpWebRequest request = _appcastRequest();
            string body;
            lock (_profile)
            {
                body = JsonConvert.SerializeObject(_profile);
            }
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            request.ContentLength = bytes.Length;
            using (Stream requestStream = request.GetRequestStream())
            {
                requestStream.Write(bytes, 0, bytes.Length);
            }

            XDocument appcast;
            using (WebResponse response = request.GetResponse())
            using (Stream responseStream = response.GetResponseStream())
            {
                appcast = XDocument.Load(responseStream);
            }

            AppCastItem latest = appcast.Descendants("item")
                .Select(item => new { item, enclosure = item.Element("enclosure") })
                .Where(x => x.enclosure != null && x.enclosure.Attribute(SparkleNamespace + "version") != null)
                .Select(x => new AppCastItem
                {
                    Version = Version.Parse(x.enclosure.Attribute(SparkleNamespace + "version").Value.Trim()),
                    Title = (string)x.item.Element("title"),
                    DownloadLink = (string)x.enclosure.Attribute("url")
                })
                .OrderByDescending(item => item.Version)
                .FirstOrDefault();

            if (latest == null || latest.Version <= _installedVersion)
            {
                return null;
            }

            EventHandler<UpdateDetectedEventArgs> handler = UpdateDetected;
            if (handler != null)
            {
                handler(this, new UpdateDetectedEventArgs(latest));
            }
            return latest;
        }
    }
}
