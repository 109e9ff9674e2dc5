// Stand-in servers for a manual run: `Servers <name> <port> [arguments]` starts one of them on
// 127.0.0.1:<port> until Enter is pressed. Tests start them in-process.
using System;

namespace Servers
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Servers <name> <port> [arguments]");
                return 2;
            }

            int port = int.Parse(args[1]);
            HttpServer server;
            switch (args[0])
            {
                case "dds":
                    // argument: the folder to serve (firmware.xml, image zips, firmware files)
                    server = new DdsStandIn(args.Length > 2 ? args[2] : ".");
                    break;
                case "appcast":
                    // argument: the folder holding appcast.xml
                    server = new AppcastServer(args.Length > 2 ? args[2] : ".");
                    break;
                case "registration":
                {
                    // arguments: the factory's serial numbers as SHORTMAC=SERIAL (e.g. AABBCC=SN123)
                    var serials = new System.Collections.Generic.Dictionary<string, string>();
                    for (int i = 2; i < args.Length; i++)
                        serials[args[i].Split('=')[0]] = args[i].Split('=')[1];
                    server = new RegistrationServer(serials);
                    break;
                }
                case "fsapi":
                {
                    // arguments: name uuid mac ip ssid, then the networks its scan finds as
                    // SSID=PASSWORD (SSID alone: an open network)
                    var speaker = new FsapiSpeakerServer(args.Length > 2 ? args[2] : "Speaker",
                        args.Length > 3 ? args[3] : Guid.NewGuid().ToString(),
                        args.Length > 4 ? args[4] : "00:22:61:00:00:01", args.Length > 5 ? args[5] : "192.168.1.20",
                        args.Length > 6 ? args[6] : "");
                    for (int i = 7; i < args.Length; i++)
                        speaker.AddNetwork(args[i].Split('=')[0], args[i].Contains("=") ? args[i].Substring(args[i].IndexOf('=') + 1) : null);
                    server = speaker;
                    break;
                }
                case "speaker":
                {
                    // arguments: name mac, then the networks it sees as SSID (open) or SSID=PASSPHRASE
                    // (WPA2PSK AES); its address for the program is 127.0.0.1:<port>
                    var speaker = new SpeakerServer(args.Length > 2 ? args[2] : "Speaker", args.Length > 3 ? args[3] : "EC:66:D1:00:00:01");
                    for (int i = 4; i < args.Length; i++)
                        speaker.AddNetwork(args[i].Split('=')[0], args[i].Contains("=") ? "WPA2PSK" : "NONE", "AES",
                            args[i].Contains("=") ? args[i].Substring(args[i].IndexOf('=') + 1) : "");
                    speaker.Start(port);
                    Console.WriteLine("speaker listening on {0}; Enter stops it", speaker.BaseAddress);
                    Console.ReadLine();
                    speaker.Dispose();
                    return 0;
                }
                default:
                    Console.Error.WriteLine("unknown server: " + args[0]);
                    return 2;
            }

            server.Start(port);
            Console.WriteLine("{0} listening on {1}; Enter stops it", args[0], server.BaseAddress);
            Console.ReadLine();
            server.Dispose();
            return 0;
        }
    }
}
