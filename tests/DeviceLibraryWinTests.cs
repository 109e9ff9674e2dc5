using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using DeviceLibrary.Common;
using DeviceLibrary.Core;
using DeviceLibrary.Core.CustomEventArgs;
using DeviceLibrary.Core.DeviceInterfaces;
using DeviceLibrary.Core.Models;
using DeviceLibrary.Win.DeviceInterfaceDiscoverer;
using Interop.UPNPlib;
using Ninject;
using Ninject.Parameters;
using RenviNix.Classes;
using Servers;
using Xunit;

namespace Tests
{
    /// <summary>
    /// UPnP speaker discovery in DeviceLibrary.Win: the discoverer, built by the library's own kernel,
    /// is told of a speaker by the (fake) UPnP finder and reaches the fsapi speaker stand-in over HTTP.
    /// </summary>
    public class DeviceLibraryWinTests : IDisposable
    {
        private const string Uuid = "3f2504e0-4f89-11d3-9a0c-0305e82c3301";
        private const string Mac = "00:22:61:A1:B2:C3";
        private const int Wait = 20000;

        private readonly List<HttpServer> _servers = new List<HttpServer>();
        private readonly List<IDeviceInterfaceDiscoverer> _discoverers = new List<IDeviceInterfaceDiscoverer>();

        /// <summary>The UPnP device the finder reports (a speaker model the discoverer supports).</summary>
        private class Speaker : UPnPDevice
        {
            private readonly string _url;

            /// <summary>
            /// The interaction drops the presentation URL's last ":port" and talks to what is left, so
            /// the stand-in's base address goes first.
            /// </summary>
            public Speaker(FsapiSpeakerServer server) { _url = server.BaseAddress + ":8080"; }

            public string PresentationURL => _url;
            public string ModelNumber => "ZD2B";
            public string SerialNumber => "SN0012345678";
            public string UniqueDeviceName => "uuid:" + Uuid;
            public bool IsRootDevice => true;
            public UPnPDevice RootDevice => this;
            public UPnPDevice ParentDevice => null;
            public bool HasChildren => false;
            public UPnPDevices Children => null;
            public string FriendlyName => null;
            public string Type => "urn:schemas-upnp-org:device:MediaRenderer:1";
            public string ManufacturerName => null;
            public string ManufacturerURL => null;
            public string ModelName => null;
            public string Description => null;
            public string ModelURL => null;
            public string UPC => null;
            public object Services => null;
            public string IconURL(string format, int x, int y, int depth) => null;
        }

        private class Finder : IUPnPDeviceFinder
        {
            public const int Find = 7;
            public IUPnPDeviceFinderCallback Callback;
            public int Starts;

            public UPnPDevices FindByType(string type, uint flags) { throw new NotSupportedException(); }
            public int CreateAsyncFind(string type, uint flags, object callback) { Callback = (IUPnPDeviceFinderCallback)callback; return Find; }
            public void StartAsyncFind(int find) { Starts++; }
            public void CancelAsyncFind(int find) { }
            public UPnPDevice FindByUDN(string udn) { return null; }
        }

        private FsapiSpeakerServer Start(FsapiSpeakerServer server)
        {
            server.Start();
            _servers.Add(server);
            return server;
        }

        /// <summary>Starts a discoverer from the library's kernel with the fake finder in place of upnp.dll.</summary>
        private UPnPDeviceInterfaceDiscoverer Discoverer(Finder finder, BlockingCollection<InterfaceFoundEventArgs> found)
        {
            new DeviceInterfaceDiscovererFactory();
            var kernel = (IKernel)typeof(DeviceInterfaceDiscovererFactory).GetField("Binder", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var discoverer = kernel.Get<UPnPDeviceInterfaceDiscoverer>(new ConstructorArgument("deviceFinder", finder));
            discoverer.DidDiscoverDeviceInterface += (s, e) => found.Add(e);
            ((IDeviceInterfaceDiscoverer)discoverer).StartInterfaceDiscovery();
            _discoverers.Add(discoverer);
            return discoverer;
        }

        private static InterfaceFoundEventArgs Take(BlockingCollection<InterfaceFoundEventArgs> found)
        {
            InterfaceFoundEventArgs args;
            Assert.True(found.TryTake(out args, Wait), "no speaker was discovered");
            return args;
        }

        public void Dispose()
        {
            _discoverers.ForEach(d => d.StopInterfaceDiscovery());
            _servers.ForEach(s => s.Dispose());
        }

        [Fact]
        public void FoundSpeakerIsReadRenamedAndJoinedToAScannedNetwork()
        {
            var server = Start(new FsapiSpeakerServer("Kitchen", Uuid, Mac, "192.168.1.20", "Office"));
            server.AddNetwork("Home", "pass-phrase 1");
            server.AddNetwork("Cafe", null);
            var finder = new Finder();
            var found = new BlockingCollection<InterfaceFoundEventArgs>();
            Discoverer(finder, found);

            finder.Callback.DeviceAdded(Finder.Find, new Speaker(server));
            var args = Take(found);

            var info = args.NewInterfaces.OfType<IInfoDeviceInterface>().Single();
            var network = args.NewInterfaces.OfType<INetworkDeviceInterface>().Single();
            Assert.Equal(Uuid, args.DeviceIdentifier.DeviceIdentifierData["uuid"]);
            Assert.Equal(Mac, args.DeviceIdentifier.DeviceIdentifierData["mac"]);
            Assert.Equal("Kitchen", info.DeviceName);
            Assert.Equal(Mac, info.MacAddress);
            Assert.Equal("2345678", info.SerialNumber);
            Assert.Equal("192.168.1.20", network.IpAddress);
            Assert.Equal("255.255.255.0", network.Subnet);
            Assert.Equal(NetworkConnectionType.Wlan, network.ConnectionType);
            Assert.Equal("Office", args.NewInterfaces.OfType<IWlanDeviceInterface>().Single().ConnectedSsid);

            bool? renamed = null;
            ((ISettingsDeviceInterface)info).UpdateName("Living Room & Hall", ok => renamed = ok);
            Assert.True(renamed);
            Assert.Equal("Living Room & Hall", server.FriendlyName);
            Assert.Equal("Living Room & Hall", info.DeviceName);

            var setup = (ISetupDeviceInterface)info;
            var scans = new BlockingCollection<IList<NetworkModel>>();
            setup.ScanForWirelessNetworks(scans.Add);
            IList<NetworkModel> networks;
            Assert.True(scans.TryTake(out networks, Wait));
            Assert.Equal(new[] { "Cafe:0", "Home:1" }, networks.Select(n => n.Ssid + ":" + n.Privacy).OrderBy(n => n));

            var joins = new BlockingCollection<bool>();
            var home = networks.Single(n => n.Ssid == "Home");
            home.Password = "wrong";
            setup.JoinNetwork(home, joins.Add);
            bool joined;
            Assert.True(joins.TryTake(out joined, Wait));
            Assert.False(joined);
            Assert.Equal("Office", server.ConnectedSsid);

            home.Password = "pass-phrase 1";
            setup.JoinNetwork(home, joins.Add);
            Assert.True(joins.TryTake(out joined, Wait));
            Assert.True(joined);
            Assert.Equal("Home", server.ConnectedSsid);
        }

        /// <summary>
        /// The speaker layer, given the device the library's manager builds, joins the scanned
        /// network that the setup page names, not an earlier one whose name holds it.
        /// </summary>
        [Fact]
        public void SpeakerSetDetailsJoinsTheNetworkNamedNotOneWhoseNameContainsIt()
        {
            var server = Start(new FsapiSpeakerServer("Kitchen", Uuid, Mac, "192.168.1.20", "Office"));
            server.AddNetwork("MyHome", "other phrase");
            server.AddNetwork("Home", "pass-phrase 1");
            var finder = new Finder();
            IDeviceManager manager = ((IDeviceManagerFactory)new DeviceManagerFactory()).GetDeviceManager();
            var devices = new BlockingCollection<IDevice>();
            manager.DidDiscoverDevice += (s, e) => devices.Add(e.NewDevice);
            manager.AddDeviceInterfaceDiscoverer(Discoverer(finder, new BlockingCollection<InterfaceFoundEventArgs>()));
            finder.Callback.DeviceAdded(Finder.Find, new Speaker(server));
            IDevice device;
            Assert.True(devices.TryTake(out device, Wait), "no speaker was discovered");

            var results = new BlockingCollection<Dictionary<string, object>>();
            new SpeakerFrontierDevice(device, null).SetDetails(new Dictionary<string, object> { { "WIFI_SSID", "Home(UNKNOWN)" }, { "WIFI_PASS", "pass-phrase 1" } }, (details, speaker) => results.Add(details));
            Dictionary<string, object> result;
            Assert.True(results.TryTake(out result, Wait));
            Assert.Equal("SUCCESS", result["Updated_Wifi"]);
            Assert.Equal("Home", server.ConnectedSsid);
        }

        [Fact]
        public void RescanWhileScanningRestartsTheFindAndARemovedSpeakerIsLost()
        {
            var server = Start(new FsapiSpeakerServer("Kitchen", Uuid, Mac, "192.168.1.20", "Office"));
            var finder = new Finder();
            var found = new BlockingCollection<InterfaceFoundEventArgs>();
            var discoverer = Discoverer(finder, found);
            var lost = new BlockingCollection<InterfaceLostEventArgs>();
            discoverer.DidLoseDeviceInterface += (s, e) => lost.Add(e);
            finder.Callback.DeviceAdded(Finder.Find, new Speaker(server));
            var args = Take(found);

            ((IDeviceInterfaceDiscoverer)discoverer).ForceRescan();
            Assert.Equal(2, finder.Starts);

            // the finder names a removed device by its UDN
            finder.Callback.DeviceRemoved(Finder.Find, "uuid:" + Uuid);
            InterfaceLostEventArgs gone;
            Assert.True(lost.TryTake(out gone, Wait));
            Assert.Same(args.DeviceIdentifier, gone.DeviceIdentifier);
            Assert.Equal(args.NewInterfaces, gone.LostInterfaces);
        }

        [Fact]
        public void SpeakerInItsOwnAccessPointWithoutUuidIsKnownByItsMac()
        {
            var server = Start(new FsapiSpeakerServer("Kitchen", null, Mac, "192.168.10.1", ""));
            server.UseConnection("softAP");
            var finder = new Finder();
            var found = new BlockingCollection<InterfaceFoundEventArgs>();
            Discoverer(finder, found);

            finder.Callback.DeviceAdded(Finder.Find, new Speaker(server));
            var args = Take(found);

            Assert.Equal(Mac, args.DeviceIdentifier.DeviceIdentifierData["uuid"]);
            Assert.Equal(NetworkConnectionType.Ap, args.NewInterfaces.OfType<INetworkDeviceInterface>().Single().ConnectionType);
        }

        [Fact]
        public void SpeakerUpdateOverIsuSucceedsWhenTheSpeakerComesBack()
        {
            var server = Start(new FsapiSpeakerServer("Kitchen", Uuid, Mac, "192.168.1.20", "Office"));
            // download 50, 100; install shows 0, then 100 at the next look
            server.OfferUpdate(50, 100, 0, 100);
            var finder = new Finder();
            var found = new BlockingCollection<InterfaceFoundEventArgs>();
            Discoverer(finder, found);
            var speaker = new Speaker(server);
            finder.Callback.DeviceAdded(Finder.Find, speaker);
            var driver = Take(found).NewInterfaces.OfType<IFirmwareDeviceInterface>().Single().GetFirmwareDriver();

            var progress = new ConcurrentQueue<int>();
            var outcome = new BlockingCollection<string>();
            driver.FirmwareProgessChanged += (s, e) => progress.Enqueue(e.CurrentProgress);
            driver.FirmwareUpdateSucceeded += (s, e) => outcome.Add("succeeded");
            driver.FirmwareUpdateFailure += (s, e) => outcome.Add(e.ErrorCode.ToString());
            driver.ApplyFirmware(null);

            Assert.True(server.WaitForUpdateInstalled(Wait));
            Thread.Sleep(1000); // the speaker takes a moment to restart
            // the speaker restarted: the finder reports it gone and back
            finder.Callback.DeviceRemoved(Finder.Find, "uuid:" + Uuid);
            finder.Callback.DeviceAdded(Finder.Find, speaker);

            string result;
            Assert.True(outcome.TryTake(out result, Wait));
            Assert.Equal("succeeded", result);
            Assert.Equal(new[] { 25, 50 }, progress);
        }
    }
}
