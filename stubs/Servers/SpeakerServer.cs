// Stand-in for the speaker's own web interface, the device RenviNix's SpeakerDevice and its OTA
// firmware update talk to over HTTP. It keeps the speaker's state (name, MAC, firmware, the
// network profile it was given, the networks it sees) and answers
//   /1000/status.asp, /1000/scan.asp (records separated by "zirgtspghwq"),
//   /goform/formHandlerConfigureDMPName?DMPName=.. and /goform/formHandlerConfigureProfileSettings?..
//   (change its state: a later status read shows the new name and network),
//   the update sequence: /1000/firmware_prepare.asp, /goform/formPrepareFirmwareUpdateHandler
//   (switches to update mode, where status.asp is gone), a multipart POST of the .fw image to
//   /goform/formPostHandler (checked against the .fw layout: section sizes in a 12-byte header),
//   /goform/formDownloadConfirmationHandler, then /1000/firmware_status.asp, whose progress
//   advances on every read, one module per image section plus the application, until finished.
// It runs on a TcpListener on 127.0.0.1 and closes the connection after each reply, as the
// speaker does (the raw-socket client reads to the end of the stream and sends no port in Host).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Servers
{
    public class SpeakerServer : IDisposable
    {
        private const string ScanSeparator = "zirgtspghwq";
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        private class Network
        {
            public string Ssid, Security, Cipher, Passphrase, Signal;
        }

        private readonly object _sync = new object();
        private readonly List<Network> _networks = new List<Network>();
        private TcpListener _listener;

        private string _ssid = "", _security = "", _cipher = "", _passphrase = "", _signal = "";
        private bool _joined, _dhcp = true;
        private string _subnet = "255.255.255.0", _gateway = "192.168.1.1", _dns1 = "192.168.1.1", _dns2 = "192.168.1.1";

        // Firmware update state
        private bool _updateMode;
        private string _image, _imageVersion;
        private int _modules, _module, _progress;
        private bool _flashing, _finished, _success;

        public SpeakerServer(string name, string macAddress, string firmwareVersion = "1.0.4321", string hostVersion = "2.1.0")
        {
            Name = name;
            MacAddress = macAddress;
            FirmwareVersion = firmwareVersion;
            HostVersion = hostVersion;
            ProgressStep = 20;
        }

        public int Port { get; private set; }

        /// <summary>The speaker's address in the form RenviNix takes it: host:port.</summary>
        public string Address { get { return "127.0.0.1:" + Port; } }

        public string BaseAddress { get { return "http://" + Address; } }

        public string Name { get; private set; }
        public string MacAddress { get; private set; }
        public string FirmwareVersion { get; private set; }
        public string HostVersion { get; private set; }

        /// <summary>How far firmware_status.asp progress moves on each read while flashing.</summary>
        public int ProgressStep { get; set; }

        /// <summary>A network the speaker sees; security is NONE, WEP, WPAPSK or WPA2PSK.</summary>
        public void AddNetwork(string ssid, string security, string cipher, string passphrase, string signal = "good")
        {
            lock (_sync)
                _networks.Add(new Network { Ssid = ssid, Security = security, Cipher = cipher, Passphrase = passphrase, Signal = signal });
        }

        /// <summary>Gives the speaker a profile for a network it sees, as a set-up speaker has.</summary>
        public void Join(string ssid)
        {
            lock (_sync)
            {
                Network network = _networks.First(n => n.Ssid == ssid);
                ApplyProfile(ssid, network.Security, network.Cipher, network.Passphrase);
            }
        }

        public void Start(int port = 0)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(Listen) { IsBackground = true, Name = "SpeakerServer" }.Start();
        }

        public void Dispose()
        {
            if (_listener != null)
                _listener.Stop();
        }

        private void Listen()
        {
            while (true)
            {
                TcpClient client;
                try { client = _listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    stream.ReadTimeout = 10000;
                    string head = ReadHead(stream);
                    if (head == null)
                        return;
                    string[] lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
                    string[] requestLine = lines[0].Split(' ');
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (string line in lines.Skip(1).Where(l => l.Contains(":")))
                        headers[line.Substring(0, line.IndexOf(':')).Trim()] = line.Substring(line.IndexOf(':') + 1).Trim();
                    string length;
                    byte[] body = new byte[headers.TryGetValue("Content-Length", out length) ? int.Parse(length) : 0];
                    for (int read = 0; read < body.Length; )
                    {
                        int n = stream.Read(body, read, body.Length - read);
                        if (n == 0)
                            return;
                        read += n;
                    }

                    string target = requestLine[1];
                    string path = target.Split('?')[0];
                    string query = target.Contains("?") ? target.Substring(target.IndexOf('?') + 1) : "";
                    int status;
                    string contentType;
                    string reply;
                    lock (_sync)
                        status = Handle(requestLine[0], path, query, headers, body, out contentType, out reply);

                    byte[] replyBytes = Latin1.GetBytes(reply);
                    byte[] replyHead = Latin1.GetBytes(string.Format(
                        "HTTP/1.1 {0} {1}\r\nContent-Type: {2}\r\nContent-Length: {3}\r\nConnection: close\r\n\r\n",
                        status, status == 200 ? "OK" : status == 404 ? "Not Found" : "Bad Request", contentType, replyBytes.Length));
                    stream.Write(replyHead, 0, replyHead.Length);
                    stream.Write(replyBytes, 0, replyBytes.Length);
                    stream.Flush();
                    client.Client.Shutdown(SocketShutdown.Send);
                }
                catch (IOException) { }
                catch (SocketException) { }
            }
        }

        /// <summary>The request line and headers, up to the blank line; null if the client left.</summary>
        private static string ReadHead(NetworkStream stream)
        {
            var head = new List<byte>();
            while (head.Count < 4 || !(head[head.Count - 4] == '\r' && head[head.Count - 3] == '\n' && head[head.Count - 2] == '\r' && head[head.Count - 1] == '\n'))
            {
                int b = stream.ReadByte();
                if (b < 0)
                    return null;
                head.Add((byte)b);
            }
            return Latin1.GetString(head.ToArray(), 0, head.Count - 4);
        }

        private int Handle(string method, string path, string query, Dictionary<string, string> headers, byte[] body, out string contentType, out string reply)
        {
            contentType = "text/html";
            Dictionary<string, string> form = ParseQuery(query);
            switch (path)
            {
                case "/1000/status.asp":
                    if (_updateMode)
                        break;
                    contentType = "text/xml";
                    reply = StatusXml();
                    return 200;
                case "/1000/scan.asp":
                    if (_updateMode)
                        break;
                    contentType = "text/xml";
                    reply = "<Results>\r\n" + string.Join("", _networks.Select(n =>
                        n.Ssid + "(" + (n.Security == "NONE" ? "NONE" : n.Security + " " + n.Cipher) + ")" + ScanSeparator)) + "\r\n</Results>";
                    return 200;
                case "/goform/formHandlerConfigureDMPName":
                    if (_updateMode || !form.ContainsKey("DMPName") || form["DMPName"].Trim().Length == 0)
                        break;
                    Name = form["DMPName"];
                    reply = "<html><body>Name saved</body></html>";
                    return 200;
                case "/goform/formHandlerConfigureProfileSettings":
                    if (_updateMode)
                        break;
                    return ConfigureProfile(form, out reply);
                case "/1000/firmware_prepare.asp":
                    reply = "<html><body>Firmware update</body></html>";
                    return 200;
                case "/goform/formPrepareFirmwareUpdateHandler":
                    if (_updateMode || !form.ContainsKey("FUOption") || form["FUOption"] != "LAN")
                        break;
                    // The speaker restarts into its update mode: no status page, no settings.
                    _updateMode = true;
                    _image = null;
                    _flashing = _finished = _success = false;
                    reply = "<html><body>Switching to update mode</body></html>";
                    return 200;
                case "/goform/formPostHandler":
                    if (!_updateMode || method != "POST")
                        break;
                    reply = ReceiveImage(headers, body) ? "<html><body>Upload complete</body></html>" : "<html><body>ERROR: not a valid firmware image</body></html>";
                    return 200;
                case "/goform/formDownloadConfirmationHandler":
                    if (!_updateMode || _image == null)
                        break;
                    _flashing = true;
                    _module = _progress = 0;
                    reply = "<html><body>Updating</body></html>";
                    return 200;
                case "/1000/firmware_status.asp":
                    contentType = "text/xml";
                    reply = FirmwareStatusXml();
                    return 200;
            }
            reply = "<html><body>Not found</body></html>";
            return path.StartsWith("/goform/") && !_updateMode ? 400 : 404;
        }

        private string StatusXml()
        {
            // Values are written as the speaker writes them, unescaped; the client mends entities.
            return "<Status>\r\n<Name>" + Name + "</Name>\r\n" +
                   "<Firmware><Version>" + FirmwareVersion + "</Version><Host>" + HostVersion + "</Host></Firmware>\r\n" +
                   "<Connection><status>" + (_joined ? "connected, BSS" : "disconnected") + "</status><wireless>" + (_joined ? "Profile1" : "") + "</wireless></Connection>\r\n" +
                   "<Profile><Adhoc>off</Adhoc><MAC>" + MacAddress + "</MAC><SubNet>" + _subnet + "</SubNet><Gateway>" + _gateway + "</Gateway>" +
                   "<DNS1>" + _dns1 + "</DNS1><DNS2>" + _dns2 + "</DNS2><DHCP>" + (_dhcp ? "DHCP" : "Static IP configuration") + "</DHCP>" +
                   "<SSID>" + _ssid + "</SSID><Encryption>" + (_ssid.Length == 0 ? "" : _security == "NONE" ? "NONE" : _security + " " + _cipher) + "</Encryption></Profile>\r\n" +
                   "<Wireless><SignalStrength>" + _signal + "</SignalStrength></Wireless>\r\n</Status>";
        }

        /// <summary>
        /// The profile form: SSID=MANUAL with SSID1, Security1, the key or passphrase and Cipher1,
        /// or SSID=NONE for no network; then static addressing (IP, Mask, DefGW, DNSSrv1/2) or
        /// DHCPClient. The speaker joins the network when it sees it with that security and key.
        /// </summary>
        private int ConfigureProfile(Dictionary<string, string> form, out string reply)
        {
            reply = "<html><body>Invalid profile</body></html>";
            string security = form.ContainsKey("Security1") ? form["Security1"] : "";
            string ssid = form.ContainsKey("SSID") && form["SSID"] == "MANUAL" && form.ContainsKey("SSID1") ? form["SSID1"] : "";
            if (!new[] { "NONE", "WEP", "WPAPSK", "WPA2PSK" }.Contains(security) || (form.ContainsKey("SSID") && form["SSID"] == "MANUAL" && ssid.Length == 0))
                return 400;

            string key = security == "WEP" ? Value(form, "Key0") : security == "NONE" ? "" : Value(form, "Passphrase1");
            ApplyProfile(ssid, security, Value(form, "Cipher1"), key);
            _dhcp = !form.ContainsKey("IP");
            if (!_dhcp)
            {
                _subnet = Value(form, "Mask");
                _gateway = Value(form, "DefGW");
                _dns1 = Value(form, "DNSSrv1");
                _dns2 = Value(form, "DNSSrv2");
            }
            reply = "<html><body>Profile saved</body></html>";
            return 200;
        }

        private void ApplyProfile(string ssid, string security, string cipher, string key)
        {
            _ssid = ssid;
            _security = security;
            _cipher = cipher;
            _passphrase = key;
            Network network = _networks.FirstOrDefault(n => n.Ssid == ssid);
            _joined = network != null && network.Security == security && (security == "NONE" || network.Passphrase == key);
            _signal = _joined ? network.Signal : "";
        }

        /// <summary>
        /// Takes the "appFirmware" part of the multipart body and accepts it when its header's
        /// section sizes leave an application image in the file.
        /// </summary>
        private bool ReceiveImage(Dictionary<string, string> headers, byte[] body)
        {
            string contentType;
            if (!headers.TryGetValue("Content-Type", out contentType) || !contentType.Contains("boundary="))
                return false;
            string boundary = "--" + contentType.Substring(contentType.IndexOf("boundary=") + 9).Trim('"', ' ');
            string text = Latin1.GetString(body);
            int partStart = text.IndexOf(boundary);
            int dataStart = partStart < 0 ? -1 : text.IndexOf("\r\n\r\n", partStart);
            int dataEnd = text.LastIndexOf("\r\n" + boundary);
            if (dataStart < 0 || dataEnd < dataStart || !text.Substring(partStart, dataStart - partStart).Contains("name=\"appFirmware\""))
                return false;
            byte[] image = Latin1.GetBytes(text.Substring(dataStart + 4, dataEnd - dataStart - 4));
            if (image.Length < 12)
                return false;
            long[] sizes = { BitConverter.ToUInt32(image, 0), BitConverter.ToUInt32(image, 4), BitConverter.ToUInt32(image, 8) };
            if (12 + sizes.Sum() >= image.Length)
                return false;

            string disposition = text.Substring(partStart, dataStart - partStart);
            int name = disposition.IndexOf("filename=\"");
            _image = Latin1.GetString(image);
            _imageVersion = name < 0 ? "new" : Path.GetFileNameWithoutExtension(disposition.Substring(name + 10, disposition.IndexOf('"', name + 10) - name - 10));
            _modules = sizes.Count(s => s > 0) + 1;
            return true;
        }

        /// <summary>
        /// Each read while flashing moves progress on by ProgressStep, module by module; once the
        /// last module is done the update has succeeded and the speaker is back in normal mode.
        /// </summary>
        private string FirmwareStatusXml()
        {
            if (_flashing)
            {
                if (_progress >= 100 && _module < _modules - 1)
                {
                    _module++;
                    _progress = 0;
                }
                _progress = Math.Min(100, _progress + ProgressStep);
                if (_module == _modules - 1 && _progress == 100)
                {
                    _flashing = false;
                    _finished = _success = true;
                    _updateMode = false;
                    FirmwareVersion = _imageVersion;
                }
            }
            string version = _flashing ? _imageVersion : "-1.-1";
            return "<Status>\r\n<new><version>" + version + "</version></new>\r\n<progress><finished>" + (_finished ? "YES" : "NO") +
                   "</finished><progress>" + (_flashing || _finished ? _progress : 0) + "</progress><success>" + (_success ? "YES" : "NO") +
                   "</success><module>" + _module + "</module></progress>\r\n</Status>";
        }

        private static string Value(Dictionary<string, string> form, string key)
        {
            return form.ContainsKey(key) ? form[key] : "";
        }

        /// <summary>
        /// Decodes as the speaker does: '+' is a space and %XX a character code, then the "%26" and
        /// "%2B" the client encodes twice become '&amp;' and '+'.
        /// </summary>
        private static Dictionary<string, string> ParseQuery(string query)
        {
            var form = new Dictionary<string, string>();
            foreach (string pair in query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = pair.Split(new[] { '=' }, 2);
                var value = new StringBuilder();
                string raw = parts.Length > 1 ? parts[1].Replace('+', ' ') : "";
                for (int i = 0; i < raw.Length; i++)
                {
                    if (raw[i] == '%' && i + 2 < raw.Length && Uri.IsHexDigit(raw[i + 1]) && Uri.IsHexDigit(raw[i + 2]))
                    {
                        value.Append((char)Convert.ToInt32(raw.Substring(i + 1, 2), 16));
                        i += 2;
                    }
                    else
                        value.Append(raw[i]);
                }
                form[parts[0]] = value.ToString().Replace("%26", "&").Replace("%2B", "+");
            }
            return form;
        }
    }
}
