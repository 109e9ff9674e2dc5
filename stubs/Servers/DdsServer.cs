// Stand-in for the DDS server (the maker's firmware service) that SpeakerInformationManager talks
// to. It serves one folder: POST /sparkle/getFirmwareXML.php answers the catalogue file
// firmware.xml of that folder; GET on the same path is a speaker-profile upload (one query pair
// per product code, value a JSON list of {macAddress, firmwareVersion}), which is recorded; any
// other GET answers the file at that path under the folder (image zips, firmware files).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace Servers
{
    public class DdsStandIn : HttpServer
    {
        public const string CataloguePath = "/sparkle/getFirmwareXML.php";
        public const string CatalogueFile = "firmware.xml";

        private readonly string _folder;
        private readonly List<string> _requests = new List<string>();
        private readonly List<KeyValuePair<string, string>> _profiles = new List<KeyValuePair<string, string>>();

        public DdsStandIn(string folder)
        {
            _folder = Path.GetFullPath(folder);
        }

        /// <summary>Every request seen, as "METHOD /path", in order.</summary>
        public IList<string> Requests { get { lock (_requests) return _requests.ToArray(); } }

        /// <summary>Uploaded profiles: product code and its JSON list, in order of arrival.</summary>
        public IList<KeyValuePair<string, string>> Profiles { get { lock (_profiles) return _profiles.ToArray(); } }

        protected override void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var path = Uri.UnescapeDataString(request.Url.AbsolutePath);
            lock (_requests) _requests.Add(request.HttpMethod + " " + path);

            if (path == CataloguePath && request.HttpMethod == "POST")
            {
                ReadBody(request);
                ReplyFile(context, Path.Combine(_folder, CatalogueFile), "text/xml");
            }
            else if (path == CataloguePath && request.HttpMethod == "GET")
            {
                var query = request.QueryString;
                lock (_profiles)
                {
                    foreach (string key in query.AllKeys)
                    {
                        if (!string.IsNullOrEmpty(key))
                        {
                            _profiles.Add(new KeyValuePair<string, string>(key, query[key]));
                            Console.WriteLine("profile upload: {0} = {1}", key, query[key]);
                        }
                    }
                }
                Reply(context, 200, "text/plain", "OK");
            }
            else if (request.HttpMethod == "GET")
            {
                var file = Path.GetFullPath(Path.Combine(_folder, path.TrimStart('/')));
                if (!file.StartsWith(_folder + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                {
                    Reply(context, 404, "text/plain", "not found");
                    return;
                }
                ReplyFile(context, file, "application/octet-stream");
            }
            else
            {
                Reply(context, 405, "text/plain", "method not allowed");
            }
        }

        private static void ReplyFile(HttpListenerContext context, string file, string contentType)
        {
            if (File.Exists(file))
            {
                Reply(context, 200, contentType, File.ReadAllBytes(file));
            }
            else
            {
                Reply(context, 404, "text/plain", "not found");
            }
        }
    }
}
