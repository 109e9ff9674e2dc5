// Stand-in for a network speaker's "netRemote" web API (fsapi), the device the UPnP speaker
// interaction of DeviceLibrary.Win talks to. It keeps the speaker's state as nodes: name, uuid,
// MAC, IP settings, which interface is on (connection type) and the connected SSID. It answers
//   /fsapi/GET/<node>?pin=1234, /fsapi/SET/<node>?pin=1234&value=<v>,
//   /fsapi/LIST_GET_NEXT/<node>/<after key>?maxItems=<n>&pin=1234 (the Wi-Fi scan list),
// scans the networks it was given, joins one on commitChanges when the passphrase (RSA-encrypted
// with the public key it hands out) decrypts to that network's password, and runs its own update
// (ISU): a check offers an update when one was given, and progress is read off the given values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Servers
{
    public class FsapiSpeakerServer : HttpServer
    {
        public const string Pin = "1234";

        private const string Node = "netRemote.sys.";
        private const string SsidNode = Node + "net.wlan.connectedSSID";
        private const string NotFound = "FS_NODE_DOES_NOT_EXIST";

        private readonly object _sync = new object();
        private readonly Dictionary<string, string> _nodes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _networks = new Dictionary<string, string>();
        private readonly RSACryptoServiceProvider _rsa = new RSACryptoServiceProvider(1024);
        private readonly ManualResetEventSlim _updateInstalled = new ManualResetEventSlim();
        private List<string> _scanResults = new List<string>();
        private string _selectedSsid;
        private string _passphrase;
        private int[] _offeredUpdate;
        private Queue<int> _updateProgress;
        private int _isuState;

        /// <summary>
        /// A speaker on Wi-Fi, joined to the network ssid ("" for none); a null uuid leaves that node out.
        /// </summary>
        public FsapiSpeakerServer(string name, string uuid, string mac, string ip, string ssid)
        {
            Set("netremote.sys.info.friendlyName", name);
            if (uuid != null)
                Set(Node + "info.dmruuid", uuid);
            foreach (var nic in new[] { "wlan", "wired", "softAP" })
                Set(Node + "net." + nic + ".macAddress", mac);
            Set(Node + "net.ipConfig.dhcp", "1");
            Set(Node + "net.ipConfig.address", IpNumber(ip));
            Set(Node + "net.ipConfig.subnetMask", IpNumber("255.255.255.0"));
            Set(Node + "net.ipConfig.gateway", IpNumber(ip.Substring(0, ip.LastIndexOf('.')) + ".1"));
            Set(Node + "net.wlan.rssi", "60");
            Set(SsidNode, Hex(Encoding.UTF8.GetBytes(ssid)));
            Set(Node + "net.wlan.scan", "0");
            UseConnection("wlan");
            var key = _rsa.ExportParameters(false);
            Set(Node + "rsa.publicKey", Hex(key.Exponent) + ":" + Hex(key.Modulus));
        }

        public string FriendlyName { get { return Get("netremote.sys.info.friendlyName"); } }

        /// <summary>The SSID of the network the speaker joined, "" before it joined one.</summary>
        public string ConnectedSsid { get { return Encoding.UTF8.GetString(Bytes(Get(SsidNode))); } }

        /// <summary>A network the speaker's scan finds; a null password makes it an open one.</summary>
        public void AddNetwork(string ssid, string password)
        {
            lock (_sync) _networks[ssid] = password;
        }

        /// <summary>Turns on one interface, "wlan", "wired" or "softAP" (its own access point), and the others off.</summary>
        public void UseConnection(string nic)
        {
            foreach (var other in new[] { "wlan", "wired", "softAP" })
                Set(Node + "net." + other + ".interfaceEnable", other == nic ? "1" : "0");
        }

        /// <summary>Makes the next update check offer an update, installed with this progress (0-100 per phase).</summary>
        public void OfferUpdate(params int[] progress)
        {
            lock (_sync) _offeredUpdate = progress;
        }

        /// <summary>Waits until an update has run through its progress and the speaker restarted.</summary>
        public bool WaitForUpdateInstalled(int millisecondsTimeout)
        {
            return _updateInstalled.Wait(millisecondsTimeout);
        }

        protected override void Handle(HttpListenerContext context)
        {
            var parts = context.Request.Url.AbsolutePath.Trim('/').Split('/');
            if (parts.Length < 3 || parts[0] != "fsapi")
            {
                Reply(context, 404, "text/plain", "not found");
                return;
            }
            if (context.Request.QueryString["pin"] != Pin)
            {
                Reply(context, 403, "text/xml", Response("FS_PACKET_BAD", null));
                return;
            }

            string body;
            lock (_sync)
            {
                switch (parts[1])
                {
                    case "GET":
                        body = HandleGet(parts[2]);
                        break;
                    case "SET":
                        body = Response(HandleSet(parts[2], context.Request.QueryString["value"] ?? ""), null);
                        break;
                    case "LIST_GET_NEXT":
                        body = HandleList(parts[2], parts.Length > 3 ? parts[3] : "-1", context.Request.QueryString["maxItems"]);
                        break;
                    default:
                        body = Response("FS_FAIL", null);
                        break;
                }
            }
            Reply(context, 200, "text/xml", body);
        }

        private string HandleGet(string node)
        {
            if (node.Equals(Node + "isu.state", StringComparison.OrdinalIgnoreCase))
                return Response("FS_OK", _isuState.ToString(CultureInfo.InvariantCulture));

            if (node.Equals(Node + "isu.softwareUpdateProgress", StringComparison.OrdinalIgnoreCase))
            {
                if (_updateProgress == null)
                    return Response("FS_FAIL", null);
                var progress = _updateProgress.Dequeue();
                if (_updateProgress.Count == 0)
                {
                    // the last value shown: the speaker installs, restarts and no update runs any more
                    _updateProgress = null;
                    _isuState = 0;
                    _updateInstalled.Set();
                }
                return Response("FS_OK", progress.ToString(CultureInfo.InvariantCulture));
            }

            string value;
            return _nodes.TryGetValue(node, out value) ? Response("FS_OK", value) : Response(NotFound, null);
        }

        private string HandleSet(string node, string value)
        {
            switch (node.Substring(Math.Min(node.Length, Node.Length)).ToLowerInvariant())
            {
                case "net.wlan.scan":
                    if (value == "1")
                        _scanResults = _networks.Keys.ToList();
                    return "FS_OK";
                case "net.wlan.selectap":
                    int key;
                    if (!int.TryParse(value, out key) || key < 0 || key >= _scanResults.Count)
                        return "FS_FAIL";
                    _selectedSsid = _scanResults[key];
                    return "FS_OK";
                case "net.wlan.setssid":
                    _selectedSsid = value;
                    return "FS_OK";
                case "net.wlan.setpassphrase":
                    try
                    {
                        _passphrase = Encoding.UTF8.GetString(_rsa.Decrypt(Bytes(value), false));
                        return "FS_OK";
                    }
                    catch (Exception)
                    {
                        return "FS_FAIL";
                    }
                case "net.commitchanges":
                    return Join() ? "FS_OK" : "FS_FAIL";
                case "isu.control":
                    return ControlUpdate(value);
            }

            if (!_nodes.ContainsKey(node))
                return NotFound;
            _nodes[node] = value;
            return "FS_OK";
        }

        private bool Join()
        {
            string password;
            if (_selectedSsid == null || !_networks.TryGetValue(_selectedSsid, out password))
                return false;
            if (password != null && password != _passphrase)
                return false;
            _nodes[SsidNode] = Hex(Encoding.UTF8.GetBytes(_selectedSsid));
            return true;
        }

        /// <summary>2 checks for an update (state 2 offered, 3 none), 1 starts the offered one.</summary>
        private string ControlUpdate(string value)
        {
            if (value == "2")
            {
                _isuState = _offeredUpdate != null ? 2 : 3;
                return "FS_OK";
            }
            if (value == "1" && _isuState == 2)
            {
                _updateProgress = new Queue<int>(_offeredUpdate);
                _offeredUpdate = null;
                return "FS_OK";
            }
            return "FS_FAIL";
        }

        /// <summary>The scan list, keyed by position; items after the given key (uint.MaxValue or -1 = from the start).</summary>
        private string HandleList(string node, string after, string maxItems)
        {
            if (!node.Equals(Node + "net.wlan.scanList", StringComparison.OrdinalIgnoreCase))
                return Response(NotFound, null);

            long start;
            if (!long.TryParse(after, out start) || start >= uint.MaxValue)
                start = -1;
            int max;
            if (!int.TryParse(maxItems, out max) || max <= 0)
                max = 10;

            var items = new StringBuilder();
            var first = (int)start + 1;
            var last = Math.Min(_scanResults.Count, first + max);
            for (var key = first; key < last; key++)
            {
                var ssid = _scanResults[key];
                items.AppendFormat("<item key=\"{0}\"><field name=\"ssid\"><array>{1}</array></field>" +
                                   "<field name=\"privacy\"><u8>{2}</u8></field><field name=\"wpscapability\"><u8>0</u8></field></item>",
                                   key, Hex(Encoding.UTF8.GetBytes(ssid)), _networks[ssid] != null ? 1 : 0);
            }
            if (last >= _scanResults.Count)
                items.Append("<listend/>");
            return "<fsapiResponse><status>FS_OK</status>" + items + "</fsapiResponse>";
        }

        private static string Response(string status, string value)
        {
            var result = new StringBuilder("<fsapiResponse><status>").Append(status).Append("</status>");
            if (value != null)
            {
                var type = value.Length > 0 && value.All(char.IsDigit) ? "u32" : "c8_array";
                result.AppendFormat("<value><{0}>{1}</{0}></value>", type, WebUtility.HtmlEncode(value));
            }
            return result.Append("</fsapiResponse>").ToString();
        }

        private void Set(string node, string value)
        {
            lock (_sync) _nodes[node] = value;
        }

        private string Get(string node)
        {
            lock (_sync) return _nodes[node];
        }

        private static string IpNumber(string ip)
        {
            var octets = IPAddress.Parse(ip).GetAddressBytes();
            return ((uint)octets[0] << 24 | (uint)octets[1] << 16 | (uint)octets[2] << 8 | octets[3]).ToString(CultureInfo.InvariantCulture);
        }

        private static string Hex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "");
        }

        private static byte[] Bytes(string hex)
        {
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }
    }
}
