// RenviNix, the speaker layer, as the program uses it: the ping discovery (the one a
// SpeakerDiscoveryFactory starts with includePing; the factory itself holds a WPF HwndSource and
// does not load under Mono) finds the speaker stand-in (stubs/Servers/SpeakerServer.cs) at
// 127.0.0.1:PORT, set by the app setting SpeakerPingAddress; status, scans, set details and the
// OTA update then go to it over HTTP.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using RenviNix.Classes;
using RenviNix.Utils;
using RenviNix.Interfaces;
using Servers;
using Xunit;

namespace Tests
{
    public class RenviNixTests
    {
        /// <summary>
        /// Bounds every blocking wait on a discovery or speaker callback.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);

        [Fact]
        public void PingDiscoveryFindsTheSpeakerWithItsStatusAndLosesItWhenItStopsAnswering()
        {
            // Joining before discovery makes the first status read report the Home network.
            var speaker = NewSpeaker();
            speaker.Join("Home");
            var lost = new BlockingCollection<ISpeakerDevice>();
            ISpeakerDiscovery discovery;
            ISpeakerDevice device = Discover(speaker, out discovery, lost);
            try
            {
                Assert.Equal("Living Room", device.Name);
                // The serial asserted below is the MAC without colons.
                Assert.Equal("EC:66:D1:12:34:56", device.MacAddress);
                Assert.Equal("EC66D1123456", device.SerialNo);
                Assert.Equal("2.1.0 (4321)", device.FullFirmwareVersion);
                Assert.Equal("Home", device.SSID);
                Assert.Equal("WPA2PSK AES", device.Encryption);
                Assert.Equal(SpeakerWirelessStrengthType.goodWireless, device.Signal);
                Assert.True(device.IsDHCP);
                Assert.Equal(SpeakerConnectionType.PingConnection, device.ConnectionType);

                speaker.Dispose();
                ISpeakerDevice lostDevice;
                Assert.True(lost.TryTake(out lostDevice, Wait));
                Assert.Same(device, lostDevice);
            }
            finally
            {
                // Runs even when an assert fails, so the discovery does not keep pinging past the
                // test.
                Stop(discovery);
            }
        }

        [Fact]
        public void WirelessScansListTheNetworksTheSpeakerSeesWithoutSpeakerSetupNetworks()
        {
            using (var speaker = NewSpeaker())
            {
                ISpeakerDiscovery discovery;
                ISpeakerDevice device = Discover(speaker, out discovery);
                var scans = new BlockingCollection<List<string>>();
                device.GetWirelessScans(scans.Add);
                List<string> networks;
                Assert.True(scans.TryTake(out networks, Wait));
                // Stopped before asserting, so a failed assert does not leave the discovery
                // running.
                Stop(discovery);
                // Each entry is "SSID(auth enc)", and an empty encryption leaves just "(NONE)".
                // The setup network added in NewSpeaker is absent, and the order is asserted
                // exactly.
                Assert.Equal(new[] { "Cafe(NONE)", "Home(WPA2PSK AES)" }, networks);
            }
        }

        /// <summary>
        /// The status XML is escaped for loading; an element with attributes and an empty element
        /// keep their markup.
        /// </summary>
        [Fact]
        public void StatusXmlKeepsElementsWithAttributesAndEmptyElements()
        {
            var status = new XmlDocument();
            // The bare "&" would make LoadXml throw. After the fix the text reads back unescaped,
            // and the self-closing Mute survives.
            status.LoadXml(XMLParser.fixHTMLEntitiesInXML("<Status><Name lang=\"en\">Tom & Jerry</Name><Mute/></Status>"));
            Assert.Equal("Tom & Jerry", status.SelectSingleNode("/Status/Name").InnerText);
            Assert.NotNull(status.SelectSingleNode("/Status/Mute"));
        }

        /// <summary>
        /// An unconfigured speaker (empty SSID) is renamed and joined to a scanned network; the
        /// progress callback hears both changes and a new status read shows them.
        /// </summary>
        [Fact]
        public void SetDetailsRenamesTheSpeakerAndJoinsItToANetwork()
        {
            using (var speaker = NewSpeaker())
            {
                ISpeakerDiscovery discovery;
                ISpeakerDevice device = Discover(speaker, out discovery);
                // A speaker that never joined a network reports an empty SSID.
                Assert.Equal("", device.SSID);
                var callback = new SettingsCallback();
                // The SSID is given in scan form, the password matches the one AddNetwork set, and
                // the "&" in the name checks escaping on the way out.
                var details = new Dictionary<string, object> { { "NEW_Name", "Kitchen & Bath" }, { "WIFI_SSID", "Home(WPA2PSK AES)" }, { "WIFI_PASS", "secret" } };
                device.SetDetails(details, callback);
                // DidChangedNetworking is the last of the four callbacks, so waiting on it means
                // the full sequence has arrived.
                Assert.True(callback.NetworkingChanged.Wait(Wait));
                Stop(discovery);
                Assert.Equal(new[] { "WillChangeName", "DidChangedName True", "WillChangeNetworking", "DidChangedNetworking True" }, callback.Calls);
                // SetDetails writes its outcomes back into the same dictionary it was given.
                Assert.Equal("SUCCESS", details["Updated_Name"]);
                Assert.Equal("SUCCESS", details["Updated_Wifi"]);

                // A fresh discovery forces a new status read, so the asserts see what the speaker
                // now holds.
                ISpeakerDevice again = Discover(speaker, out discovery);
                Stop(discovery);
                Assert.Equal("Kitchen & Bath", again.Name);
                Assert.Equal("Home", again.SSID);
                Assert.Equal("WPA2PSK AES", again.Encryption);
                Assert.Equal(SpeakerWirelessStrengthType.goodWireless, again.Signal);
            }
        }

        /// <summary>
        /// A .fw file whose header does not fit the file is refused before the speaker is touched;
        /// a good one is uploaded, flashed module by module and the speaker comes back.
        /// </summary>
        [Fact]
        public void OtaUpdateRefusesACorruptFileAndCompletesAGoodOneReportingProgress()
        {
            using (var speaker = NewSpeaker())
            {
                speaker.ProgressStep = 100;
                ISpeakerDiscovery discovery;
                ISpeakerDevice device = Discover(speaker, out discovery);
                Stop(discovery);
                var callback = new FirmwareCallback();
                IFirmwareInitiate update = new SpeakerInterface_OTAFirmwareUpdate(device);
                Assert.Equal(1, update.FIRMWARE_TYPE);

                // The header claims 1000 BCD bytes, but FwFile writes at most 100. The file is
                // therefore 12 + 100 + 20 = 132 bytes against 12 + 1000 + 20 claimed, and it is
                // refused at once with false and FileCorrupt.
                Assert.False(update.ApplyFirmware(FwFile("corrupt.fw", 1000, 0, 0, 20), callback));
                Assert.Equal(new[] { "Error FileCorrupt" }, callback.Calls);

                callback = new FirmwareCallback();
                // The sizes agree here: 12 + 16 + 32 + 100 = 160 bytes. ApplyFirmware returns true
                // and carries on in the background, and Finished is set by Ready or by any Error.
                Assert.True(update.ApplyFirmware(FwFile("speaker_2.2.fw", 16, 0, 32, 100), callback));
                Assert.True(callback.Finished.Wait(TimeSpan.FromSeconds(120)));
                Assert.Equal("Ready", callback.Calls.Last());
                Assert.Equal("TotalSteps 3", callback.Calls[0]);
                Assert.Contains("Uploading 1 100", callback.Calls);
                // Progress calls repeat, so Distinct leaves one per stage, checking that all three
                // stages reached 100.
                Assert.Equal(new[] { "Updating 1 100", "Updating 2 100", "Updating 3 100" }, callback.Calls.Where(c => c.StartsWith("Updating")).Distinct());
                Assert.Contains("Rebooting True", callback.Calls);
                Assert.DoesNotContain(callback.Calls, c => c.StartsWith("Error"));
                Assert.Equal("speaker_2.2", speaker.FirmwareVersion);
                Assert.True(update.ShouldDownloadFile());
            }
        }

        private static SpeakerServer NewSpeaker()
        {
            var speaker = new SpeakerServer("Living Room", "EC:66:D1:12:34:56");
            speaker.AddNetwork("Home", "WPA2PSK", "AES", "secret");
            speaker.AddNetwork("Cafe", "NONE", "", "", "poor");
            speaker.AddNetwork("Zeppelin_Setup_a1b2c3", "NONE", "", "");
            speaker.Start();
            return speaker;
        }

        /// <summary>Starts a ping discovery pointed at the speaker.</summary>
        private static ISpeakerDevice Discover(SpeakerServer speaker, out ISpeakerDiscovery discovery, BlockingCollection<ISpeakerDevice> lost = null)
        {
            // Set before the discovery is built; the setting is process-wide. The discovery is
            // left running, and the caller must pass it to Stop.
            AppSettings.Set("SpeakerPingAddress", speaker.Address);
            discovery = new SpeakerPingDiscovery();
            var found = new BlockingCollection<ISpeakerDevice>();
            discovery.OnDeviceFound += found.Add;
            if (lost != null)
                discovery.OnDeviceLost += lost.Add;
            discovery.StartScanning();
            ISpeakerDevice device;
            Assert.True(found.TryTake(out device, Wait), "speaker not found");
            return device;
        }

        private static void Stop(ISpeakerDiscovery discovery)
        {
            var stopped = new ManualResetEventSlim();
            // Stopping completes through a callback, so the test blocks on an event until it
            // fires.
            discovery.StopScanning(d => stopped.Set());
            Assert.True(stopped.Wait(Wait));
        }

        /// <summary>A .fw file: the BCD, BSL and host section sizes, the sections, then the application.</summary>
        private static string FwFile(string name, int bcd, int bsl, int host, int application)
        {
            // A GUID folder per file lets the test choose the file name freely.
            string path = Path.Combine(Path.GetTempPath(), "renvinix-" + Guid.NewGuid().ToString("N"), name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var bytes = new List<byte>();
            // Three 4-byte sizes in the machine's byte order form the header.
            foreach (int size in new[] { bcd, bsl, host })
                bytes.AddRange(BitConverter.GetBytes(size));
            // The BCD body is capped at 100 bytes, which lets a header larger than the body build
            // a corrupt file. The filler counts up and wraps every 256 bytes.
            bytes.AddRange(Enumerable.Range(0, Math.Min(bcd, 100) + bsl + host + application).Select(i => (byte)i));
            File.WriteAllBytes(path, bytes.ToArray());
            return path;
        }


        private class SettingsCallback : ISettingsProgressCallback
        {
            /// <summary>
            /// Calls are recorded in arrival order, for comparison with the expected callback
            /// sequence.
            /// </summary>
            public readonly List<string> Calls = new List<string>();
            public readonly ManualResetEventSlim NetworkingChanged = new ManualResetEventSlim();

            public void WillChangeName(ISpeakerDevice pDevice, Dictionary<string, object> pDetails) { Calls.Add("WillChangeName"); }
            public void DidChangedName(ISpeakerDevice pDevice, Dictionary<string, object> pDetails, bool success) { Calls.Add("DidChangedName " + success); }
            public void WillChangeNetworking(ISpeakerDevice pDevice, Dictionary<string, object> pDetails) { Calls.Add("WillChangeNetworking"); }
            public void DidChangedNetworking(ISpeakerDevice pDevice, Dictionary<string, object> pDetails, bool success) { Calls.Add("DidChangedNetworking " + success); NetworkingChanged.Set(); }
            public void InvalidParameters(ISpeakerDevice pDevice) { Calls.Add("InvalidParameters"); }
        }

        private class FirmwareCallback : IFirmwareProgressCallback
        {
            public readonly List<string> Calls = new List<string>();
            public readonly ManualResetEventSlim Finished = new ManualResetEventSlim();

            /// <summary>
            /// The lock keeps concurrent callbacks from corrupting the list. last is passed only by
            /// Ready and the two Error callbacks, which end an update.
            /// </summary>
            private void Add(string call, bool last = false) { lock (Calls) Calls.Add(call); if (last) Finished.Set(); }
            public void SpeakerRebooting(ISpeakerDevice pDevice, bool lastTime = false) { Add("Rebooting " + lastTime); }
            public void FirmwareUploading(ISpeakerDevice pDevice, int pStage, float pProgressPercentage) { Add("Uploading " + pStage + " " + pProgressPercentage); }
            public void FirmwareError(ISpeakerDevice pDevice, ErrorStates pError) { Add("Error " + pError, true); }
            public void FirmwareError(ISpeakerDevice pDevice, Exception pException, string pError) { Add("Error " + pError, true); }
            public void FirmwareUpdatingProgress(ISpeakerDevice pDevice, int pStage, float pProgressPercentage) { Add("Updating " + pStage + " " + pProgressPercentage); }
            public void SpeakerReady(ISpeakerDevice pDevice) { Add("Ready", true); }
            public void FirmwareUpdatingMcuVersion(string pMcuFirmwareVersion) { Add("Mcu " + pMcuFirmwareVersion); }
            public void TotalSteps(int pTotalSteps) { Add("TotalSteps " + pTotalSteps); }
        }
    }
}
