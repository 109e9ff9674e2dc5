// Stand-in for the DDS server's appcast endpoint (the app-update feed the program's update check
// asks for). POST /sparkle/getAppcast.php answers appcast.xml of the served folder; the body the
// check sends (its profile details, JSON) is recorded.
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace Servers
{
    public class AppcastServer : HttpServer
    {
        public const string AppcastPath = "/sparkle/getAppcast.php";
        public const string AppcastFile = "appcast.xml";

        private readonly string _folder;
        private readonly List<string> _profiles = new List<string>();

        public AppcastServer(string folder)
        {
            _folder = Path.GetFullPath(folder);
        }

        /// <summary>Request bodies received with the appcast requests, in order.</summary>
        public IList<string> Profiles { get { lock (_profiles) return _profiles.ToArray(); } }

        protected override void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            if (request.Url.AbsolutePath != AppcastPath || request.HttpMethod != "POST")
            {
                Reply(context, 404, "text/plain", "not found");
                return;
            }

            var profile = ReadBody(request);
            lock (_profiles) _profiles.Add(profile);

            var file = Path.Combine(_folder, AppcastFile);
            if (File.Exists(file))
            {
                Reply(context, 200, "text/xml", File.ReadAllBytes(file));
            }
            else
            {
                Reply(context, 404, "text/plain", "not found");
            }
        }
    }
}
