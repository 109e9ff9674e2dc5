// EvviLio's network model and DeviceController as the setup and device-info pages use them: scan
// entries become networks, their details are checked, and the name and network go through RenviNix
// to the speaker stand-in (stubs/Servers/SpeakerServer.cs), found by the ping discovery at
// 127.0.0.1:PORT (app setting SpeakerPingAddress).
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Threading;
using EvviLio.Classes.Controller;
using EvviLio.Classes.Model;
using EvviLio.Classes.ViewModel;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;
using RenviNix.Classes;
using RenviNix.Interfaces;
using Servers;
using Xunit;

namespace Tests
{
    /// <summary>The speaker address is a process-wide setting: these tests run alone.</summary>
    [CollectionDefinition("SpeakerPing", DisableParallelization = true)]
    public class SpeakerPingCollection
    {
    }

    [Collection("SpeakerPing")]
    public class EvviLioControllerTests
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);

        [Theory]
        [InlineData("Home(WPA2PSK AES)", "Home", "WPA2 AES", true)]
        [InlineData("Shop (2nd floor)(WPAPSK TKIP)", "Shop (2nd floor)", "WPA TKIP", true)]
        [InlineData("Office(WEP)", "Office", "WEP", true)]
        [InlineData("Cafe(NONE)", "Cafe", "None", false)]
        [InlineData("Flat(UNKNOWN)", "Flat", "UNKNOWN", true)]
        public void ScanEntriesBecomeNetworksThatMatchTheirNextScan(string entry, string name, string code, bool secured)
        {
            NetworkDetailsModel network = NetworkDetailsModel.CreateNetwork(entry);

            Assert.Equal(name, network.NetworkDisplayName);
            Assert.Equal(entry, network.NetworkFullName);
            Assert.Equal(code, network.SecurityType.Code);
            Assert.Equal(secured, network.SecurityType.IsSecured);
            // The listed entry keeps matching the next scan's after a password is typed into it.
            network.Password = "typed in";
            Assert.Contains(network, new[] { NetworkDetailsModel.CreateNetwork(entry) });
        }

        [Fact]
        public void PasswordMustFitTheSecurityType()
        {
            NetworkDetailsModel wpa = NetworkDetailsModel.CreateNetwork("Home(WPA2PSK AES)");
            wpa.Password = "secret";
            Assert.False(wpa.IsValid);
            Assert.NotEmpty(wpa.GetErrorMessage());
            wpa.Password = "secret12";
            Assert.True(wpa.IsValid);
            Assert.Empty(wpa.GetErrorMessage());

            NetworkDetailsModel wep = NetworkDetailsModel.CreateNetwork("Office(WEP)");
            wep.Password = "12345";
            Assert.True(wep.IsValid);
            Assert.True(NetworkDetailsModel.CreateNetwork("Cafe(NONE)").IsValid);
        }

        [Theory]
        [InlineData("192.168.1.20", "255.255.255.0", "192.168.1.1", true)]
        [InlineData("192.168.1.20", "255.255.255.0", "192.168.2.1", false)]
        [InlineData("192.168.1.20", "255.0.255.0", "192.168.1.1", false)]
        [InlineData("192.168.1.20", "255.255.255.0", null, false)]
        public void StaticAddressNeedsAValidMaskAndARouterOnTheSameSubnet(string ip, string mask, string router, bool valid)
        {
            NetworkDetailsModel network = NetworkDetailsModel.CreateNetwork("Cafe(NONE)");
            network.IsStaticIP = true;
            network.IPAddress = IPAddress.Parse(ip);
            network.SubnetMask = IPAddress.Parse(mask);
            network.Router = router == null ? null : IPAddress.Parse(router);

            Assert.Equal(valid, network.IsValid);
        }

        /// <summary>
        /// Setting up a speaker: its new name and a scanned network with password and a static
        /// address go to the speaker, which reports both changes and shows them on its status page.
        /// </summary>
        [Fact]
        public void SetDetailsRenamesTheSpeakerAndJoinsItToTheChosenNetwork()
        {
            using (SpeakerServer speaker = NewSpeaker())
            {
                NetworkDetailsModel home = NetworkDetailsModel.CreateNetwork("Home(WPA2PSK AES)");
                home.IsStaticIP = true;
                home.IPAddress = IPAddress.Parse("192.168.1.20");
                home.SubnetMask = IPAddress.Parse("255.255.255.0");
                home.Router = IPAddress.Parse("192.168.1.254");
                var setup = new DeviceSetupModel { DeviceName = " Kitchen ", Network = home };
                var results = new BlockingCollection<string>();
                var item = new SpeakerItem(Discover(speaker));
                var controller = new DeviceController();
                Action<string, string, ISpeakerDevice> onResult = (name, wifi, device) => results.Add(name + " " + wifi);

                // Too short a password is refused before anything is sent.
                home.Password = "secret";
                Assert.Equal(home.GetErrorMessage(), controller.SetDetails(item, setup, onResult, new vmAddDeviceSetup_SendingInfo()));
                home.Password = "secret12";
                Assert.Equal("", controller.SetDetails(item, setup, onResult, new vmAddDeviceSetup_SendingInfo()));

                string result;
                Assert.True(results.TryTake(out result, Wait));
                Assert.Equal("SUCCESS SUCCESS", result);
                ISpeakerDevice again = Discover(speaker);
                Assert.Equal("Kitchen", again.Name);
                Assert.Equal("Home", again.SSID);
                Assert.False(again.IsDHCP);
                Assert.Equal("192.168.1.254", again.GatewayAddress);
            }
        }

        /// <summary>
        /// A network typed in by hand carries the setup page's security code, "None" for an open
        /// one; the speaker only takes it in capitals.
        /// </summary>
        [Fact]
        public void SetDetailsJoinsAnOpenNetworkEnteredByHand()
        {
            using (SpeakerServer speaker = NewSpeaker())
            {
                var cafe = new NetworkDetailsModel { NetworkDisplayName = "Cafe", NetworkFullName = "Cafe(None)", OtherNetworkCreated = true };
                var results = new BlockingCollection<string>();

                string error = new DeviceController().SetDetails(new SpeakerItem(Discover(speaker)), new DeviceSetupModel { DeviceName = "Kitchen", Network = cafe },
                    (name, wifi, device) => results.Add(wifi), new vmAddDeviceSetup_SendingInfo());

                Assert.Equal("", error);
                string result;
                Assert.True(results.TryTake(out result, Wait));
                Assert.Equal("SUCCESS", result);
                Assert.Equal("Cafe", Discover(speaker).SSID);
            }
        }

        [Fact]
        public void SetDeviceNameRenamesTheSpeaker()
        {
            using (SpeakerServer speaker = NewSpeaker())
            {
                var results = new BlockingCollection<string>();

                string error = new DeviceController().SetDeviceName(new SpeakerItem(Discover(speaker)), "Study", results.Add);

                Assert.Equal("", error);
                string result;
                Assert.True(results.TryTake(out result, Wait));
                Assert.Equal("SUCCESS", result);
                Assert.Equal("Study", Discover(speaker).Name);
            }
        }

        private static SpeakerServer NewSpeaker()
        {
            var speaker = new SpeakerServer("Living Room", "EC:66:D1:12:34:57");
            speaker.AddNetwork("Home", "WPA2PSK", "AES", "secret12");
            speaker.AddNetwork("Cafe", "NONE", "", "");
            speaker.Start();
            return speaker;
        }

        /// <summary>
        /// Finds the speaker with the ping discovery (the one SpeakerDiscoveryFactory runs with
        /// includePing; the factory holds a WPF HwndSource and does not load under Mono).
        /// </summary>
        internal static ISpeakerDevice Discover(SpeakerServer speaker)
        {
            AppSettings.Set("SpeakerPingAddress", speaker.Address);
            ISpeakerDiscovery discovery = new SpeakerPingDiscovery();
            var found = new BlockingCollection<ISpeakerDevice>();
            discovery.OnDeviceFound += found.Add;
            discovery.StartScanning();
            ISpeakerDevice device;
            Assert.True(found.TryTake(out device, Wait), "speaker not found");
            var stopped = new ManualResetEventSlim();
            discovery.StopScanning(d => stopped.Set());
            Assert.True(stopped.Wait(Wait));
            return device;
        }


        /// <summary>The list entry of a speaker, as the pages hand it to the controller.</summary>
        private class SpeakerItem : ISpeakerDeviceViewItem
        {
            public SpeakerItem(ISpeakerDevice device)
            {
                SpeakerDevice = device;
            }

            public ISpeakerDevice SpeakerDevice { get; private set; }

            public void SetSpeakerDevice(ISpeakerDevice pDevice, IUIService uiService)
            {
                SpeakerDevice = pDevice;
            }

            public void ShowHideLine(bool show)
            {
            }
        }
    }
}
