using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using EvviLio.ClassExtentions;
using Ionic.Zip;
using RenviNix.Interfaces;
using Servers;
using SpeakerInformationManager;
using Xunit;

namespace Tests
{
    /// <summary>
    /// SpeakerInfoManager is a process-wide singleton: each test resets it and builds its own over
    /// a fresh cache folder and its own DDS stand-in, so no test depends on another.
    /// </summary>
    [Collection("SpeakerInfoManager")]
    public class SpeakerInformationManagerTests
    {
        private const string BlackMac = "00:11:22:12:34:56";
        private const string WhiteMac = "00:11:22:85:00:00";
        private const string OutsideMac = "00:11:22:9A:00:00";
        private static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");
        private static readonly byte[] Readme = Encoding.ASCII.GetBytes("Zep speaker files");
        private static readonly byte[] Firmware = Encoding.ASCII.GetBytes("ZEP FIRMWARE 2.0.0");

        /// <summary>A served folder (catalogue, images zip, firmware zip), the stand-in, a cache folder.</summary>
        private sealed class Dds : IDisposable
        {
            public readonly string Served = NewFolder(), Cache = NewFolder();
            public readonly DdsStandIn Server;
            public string FirmwareChecksum;

            public Dds()
            {
                if (SpeakerInfoManager.Instance != null)
                    SpeakerInfoManager.Instance.Reset();
                Server = new DdsStandIn(Served);
                Server.Start();
                AppSettings.Set("DDSBase", Server.BaseAddress);
                WebRequest.RegisterPrefix(Server.BaseAddress + "/", new ZeroLengthCreator());

                var images = new Dictionary<string, byte[]> { { "readme.txt", Readme } };
                foreach (var color in new[] { "BLACK", "WHITE" })
                    foreach (var type in new[] { "", "speaker-type-bg-", "speaker-type-led-", "what-speaker-" })
                        images.Add(type + "ZEP_" + color + ".png", Png);
                Zip(Path.Combine(Served, "img", "Zep.zip"), images);
                var firmware = Path.Combine(Served, "fw", "Zep_2.0.0.zip");
                Zip(firmware, new Dictionary<string, byte[]> { { "zep.bin", Firmware }, { "readme.txt", Readme } });
                using (var md5 = MD5.Create())
                    FirmwareChecksum = BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(firmware))).Replace("-", "").ToLowerInvariant();
            }

            public void WriteCatalogue(string version, string packageVersion, string whiteRange = "0x800000-0x8FFFFF", string otherProducts = "")
            {
                File.WriteAllText(Path.Combine(Served, DdsStandIn.CatalogueFile), string.Format(
@"<?xml version=""1.0"" encoding=""utf-8""?>
<firmwares>
  <version>{0}</version>
  <Zep>
    <package_version>{1}</package_version>
    <image_version>1</image_version>
    <marketing_name>Zep Speaker</marketing_name>
    <firmware>2.0.0</firmware>
    <images><image platform=""mobile"">{2}/img/none.zip</image><image platform=""desktop"">{2}/img/Zep.zip</image></images>
    <mac_ranges><mac_range color=""Black"">0x000000-0x7FFFFF</mac_range><mac_range color=""White"">{4}</mac_range></mac_ranges>
    <firmware_dl firmware=""2.0.0"" checksum=""{3}"" update_type=""OTA""><url>{2}/fw/Zep_2.0.0.zip</url></firmware_dl>
  </Zep>{5}
</firmwares>", version, packageVersion, Server.BaseAddress, FirmwareChecksum, whiteRange, otherProducts));
            }

            /// <summary>Starts the manager as the program does, and waits until the Black package has its images.</summary>
            public SpeakerInfoManager StartReady(List<SpeakerInfoPackage> announced = null)
            {
                var available = new ManualResetEventSlim();
                EventHandler<SpeakerInfoPackageAvailableEventArgs> handler = (s, e) =>
                {
                    if (announced != null) lock (announced) announced.Add(e.AvailablePackage);
                    if (e.AvailablePackage.MetadataForKey("color") == "Black") available.Set();
                };
                SpeakerInfoManager.SpeakerInfoPackageAvailable += handler;
                try
                {
                    var manager = SpeakerInfoManager.InstanceInit(false, Cache);
                    Assert.True(available.Wait(15000), "no package became available");
                    return manager;
                }
                finally
                {
                    SpeakerInfoManager.SpeakerInfoPackageAvailable -= handler;
                }
            }

            public void Dispose()
            {
                if (SpeakerInfoManager.Instance != null)
                    SpeakerInfoManager.Instance.Reset();
                Server.Dispose();
                AppSettings.Set("DDSBase", null);
                try { Directory.Delete(Served, true); Directory.Delete(Cache, true); } catch (IOException) { }
            }
        }

        /// <summary>
        /// .NET Framework sends a POST without a body with "Content-Length: 0"; Mono's client sends
        /// no length at all, which Mono's HttpListener refuses (411). Requests to the stand-in get
        /// that length set, as on Windows.
        /// </summary>
        private sealed class ZeroLengthCreator : IWebRequestCreate
        {
            public WebRequest Create(Uri uri)
            {
                var request = (HttpWebRequest)WebRequest.CreateDefault(uri);
                request.ContentLength = 0;
                return request;
            }
        }

        [Fact]
        public void CatalogueDownloadMakesThePackageForAMacInAColourRangeAvailable()
        {
            using (var dds = new Dds())
            {
                // Another product whose offered firmware is the Zep speakers' older one.
                var none = dds.Server.BaseAddress + "/img/none.zip";
                dds.WriteCatalogue("1.2", "1", otherProducts: "<Ayr><package_version>1</package_version><image_version>1</image_version><images><image platform=\"desktop\">" + none +
                    "</image></images><mac_ranges><mac_range color=\"Black\">0xA00000-0xAFFFFF</mac_range></mac_ranges><firmware_dl firmware=\"1.0.0\"><url>" + none + "</url></firmware_dl></Ayr>");
                var announced = new List<SpeakerInfoPackage>();
                var manager = dds.StartReady(announced);
                WaitUntil(() => manager.PackageForProductColor("Ayr", "Black") != null);

                var black = manager.PackageForMAC(BlackMac, "1.0.0", "");
                Assert.Equal("Zep", black.MetadataForKey("ProductCode"));
                Assert.Equal("Black", black.MetadataForKey("color"));
                Assert.Contains(black, announced);
                Assert.True(manager.IsInformationAvailable(BlackMac, ""));
                Assert.Equal("White", manager.PackageForMAC(WhiteMac, "1.0.0", "").MetadataForKey("color"));
                Assert.Same(manager.PackageForMAC(WhiteMac, "1.0.0", ""), manager.PackageForProductColor("Zep", "White"));
                Assert.Equal(2, manager.AvailablePackages().Count);

                Assert.Null(manager.PackageForMAC(OutsideMac, "1.0.0", ""));
                Assert.False(manager.IsInformationAvailable(OutsideMac, ""));
                Assert.Contains("POST " + DdsStandIn.CataloguePath, dds.Server.Requests);
            }
        }

        [Fact]
        public void NewerCatalogueReplacesTheCachedOneAndAnOlderOneDoesNot()
        {
            using (var dds = new Dds())
            {
                dds.WriteCatalogue("1.2", "1");
                var manager = dds.StartReady();
                var cached = Path.Combine(dds.Cache, "firmware.xml");

                // "1.2.1" is newer than "1.2" although it has more parts; "1.2.0" is older than "1.2.1".
                foreach (var step in new[] { new[] { "1.2.1", "2", "2" }, new[] { "1.2.0", "3", "2" } })
                {
                    dds.WriteCatalogue(step[0], step[1]);
                    CheckCatalogue(manager);
                    Assert.Equal(step[2], manager.PackageForProductColor("Zep", "Black").MetadataForKey("package_version"));
                    WaitUntil(() => File.ReadAllText(cached).Contains("<package_version>" + step[2] + "<"));
                }

                // A cached catalogue left partial, as by a first download cut short, gives way to the download.
                File.WriteAllText(cached, "<?xml version=\"1.0\"?><firmwares><version>1.2");
                CheckCatalogue(manager);
                Assert.Equal("3", manager.PackageForProductColor("Zep", "Black").MetadataForKey("package_version"));
                WaitUntil(() => File.ReadAllText(cached).Contains("<package_version>3<"));
            }
        }

        /// <summary>
        /// A speaker listed before the catalogue covers its MAC has no package yet, and gets it
        /// once a catalogue that covers it has been read.
        /// </summary>
        [Fact]
        public void SpeakerOutsideTheCatalogueGetsItsPackageOnceACatalogueCoversIt()
        {
            using (var dds = new Dds())
            using (var speaker = new SpeakerServer("Den", "00:11:22:9A:00:01"))
            {
                dds.WriteCatalogue("1.2", "1");
                var manager = dds.StartReady();
                speaker.Start();
                ISpeakerDevice device = EvviLioControllerTests.Discover(speaker);

                Assert.Null(device.InfoPackage());

                dds.WriteCatalogue("1.3", "2", "0x800000-0x9FFFFF");
                CheckCatalogue(manager);
                Assert.Equal("White", device.InfoPackage().MetadataForKey("color"));
            }
        }

        [Fact]
        public void MissingCatalogueReportsNotFoundOnly()
        {
            using (var dds = new Dds())
            {
                var errors = new BlockingCollection<int>();
                EventHandler<SpeakerInfoXmlErrorEventArgs> handler = (s, e) => errors.Add(e.ErrorCode);
                SpeakerInfoManager.SpeakerInfoXmlError += handler;
                try
                {
                    var manager = SpeakerInfoManager.InstanceInit(false, dds.Cache);
                    int first;
                    Assert.True(errors.TryTake(out first, 15000));
                    Assert.Equal(200, first);
                    Thread.Sleep(500);
                    Assert.Empty(errors);
                    Assert.Empty(manager.AvailablePackages());
                }
                finally
                {
                    SpeakerInfoManager.SpeakerInfoXmlError -= handler;
                }
            }
        }

        [Fact]
        public void ImagesZipIsFetchedAndGetSpeakerImageFindsThePicture()
        {
            using (var dds = new Dds())
            {
                dds.WriteCatalogue("1.2", "1");
                var package = dds.StartReady().PackageForMAC(WhiteMac, "1.0.0", "");

                var image = package.GetSpeakerImage("what-speaker-");
                Assert.Equal(Png, File.ReadAllBytes(image));
                Assert.EndsWith("what-speaker-ZEP_WHITE.png", image);

                // A picture gone from the images folder comes back from the zip already downloaded.
                File.Delete(image);
                Assert.Equal(image, package.GetSpeakerImage("what-speaker-"));
                Assert.True(File.Exists(image));
                Assert.Single(dds.Server.Requests, r => r == "GET /img/Zep.zip");
            }
        }

        [Fact]
        public void FetchFirmwareDownloadsAndVerifiesTheFirmwareAndAWrongChecksumFails()
        {
            using (var dds = new Dds())
            {
                dds.WriteCatalogue("1.2", "1");
                var package = dds.StartReady().PackageForMAC(BlackMac, "1.0.0", "123");
                var firmware = package.BestMatchFirmware("1.0.0");
                Assert.Equal("2.0.0", firmware["firmware"]);

                var done = new BlockingCollection<string>();
                EventHandler<SpeakerInfoDownloadCompleteEventArgs> complete = (s, e) => done.Add("complete " + e.FileLocation);
                EventHandler<SpeakerInfoDownloadErrorEventArgs> error = (s, e) => done.Add("error " + e.ErrorCode);
                package.SpeakerInfoDownloadComplete += complete;
                package.SpeakerInfoDownloadError += error;
                try
                {
                    package.FetchFirmware(firmware["firmware_dl"], firmware["checksum"]);
                    string result;
                    Assert.True(done.TryTake(out result, 15000));
                    Assert.StartsWith("complete ", result);
                    var fwFolder = result.Substring("complete ".Length);
                    Assert.Equal(Firmware, File.ReadAllBytes(Path.Combine(fwFolder, "zep.bin")));
                    // An entry also present among the images is still unpacked into the fw folder.
                    Assert.Equal(Readme, File.ReadAllBytes(Path.Combine(fwFolder, "readme.txt")));

                    package.FetchFirmware(firmware["firmware_dl"], "0123456789abcdef0123456789abcdef");
                    Assert.True(done.TryTake(out result, 15000));
                    Assert.Equal("error 301", result);
                    Assert.False(File.Exists(Path.Combine(fwFolder, "zep.bin")));
                }
                finally
                {
                    package.SpeakerInfoDownloadComplete -= complete;
                    package.SpeakerInfoDownloadError -= error;
                }
            }
        }

        /// <summary>DDSFwXmlOverride holds the catalogue's whole URL, which is asked as it is.</summary>
        [Fact]
        public void CatalogueIsReadFromTheWholeUrlOfItsOverride()
        {
            using (var dds = new Dds())
            {
                dds.WriteCatalogue("1.2", "1");
                AppSettings.Set("DDSFwXmlOverride", dds.Server.BaseAddress + DdsStandIn.CataloguePath);
                try
                {
                    Assert.Equal("Black", dds.StartReady().PackageForMAC(BlackMac, "1.0.0", "").MetadataForKey("color"));
                }
                finally
                {
                    AppSettings.Set("DDSFwXmlOverride", null);
                }
            }
        }

        /// <summary>Firmware versions whose letter suffixes lie several letters apart are one step apart.</summary>
        [Fact]
        public void AFirmwareWithALaterLetterSuffixIsNewer()
        {
            Assert.Equal(1, SpeakerInfoPackage.CompareFirmwareVersion("2.0.0a", "2.0.0c"));
            Assert.Equal(-1, SpeakerInfoPackage.CompareFirmwareVersion("2.0.0c", "2.0.0a"));
        }

        /// <summary>Has the manager check the served catalogue again and waits until it is parsed.</summary>
        private static void CheckCatalogue(SpeakerInfoManager manager)
        {
            var complete = new ManualResetEventSlim();
            EventHandler<SpeakerInfoXmlCompleteEventArgs> handler = (s, e) => complete.Set();
            SpeakerInfoManager.SpeakerInfoXmlComplete += handler;
            try
            {
                manager.CheckNewFirmwareXml();
                Assert.True(complete.Wait(15000), "catalogue not parsed");
            }
            finally
            {
                SpeakerInfoManager.SpeakerInfoXmlComplete -= handler;
            }
        }

        private static void WaitUntil(Func<bool> condition)
        {
            for (var waited = 0; !Try(condition); waited += 50)
            {
                Assert.True(waited < 15000, "timed out");
                Thread.Sleep(50);
            }
        }

        private static bool Try(Func<bool> condition)
        {
            try { return condition(); }
            catch (IOException) { return false; }
        }

        private static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "sim-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static void Zip(string path, Dictionary<string, byte[]> entries)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var zip = new ZipFile())
            {
                foreach (var entry in entries)
                    zip.AddEntry(entry.Key, entry.Value);
                zip.Save(path);
            }
        }

    }
}
