/*
 * Checks the app update flow end to end. The test writes a two-item appcast into a fresh temp
 * folder, serves it from AppcastServer and sets DdsProvider's DDSBase to that server's address. It
 * then runs one Sparkle check whose requests come from AppUpdateServer. DdsProvider.Initialize and
 * Uninitialize bracket each check, and the folder is removed in the same finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AppLimit.NetSparkle;
using DdsBase.Portable;
using EvviLio.Classes;
using Servers;
using Xunit;

namespace Tests
{
    /// <summary>DdsProvider's settings are process-wide: these tests run alone.</summary>
    [CollectionDefinition("AppUpdate", DisableParallelization = true)]
    public class AppUpdateCollection
    {
    }

    /// <summary>
    /// The app update check as App wires it: the updater asks for the appcast through
    /// AppUpdateServer (DDSBase pointing at the appcast stand-in), sends the profile details and
    /// offers the newest release only when it is newer than the app.
    /// </summary>
    [Collection("AppUpdate")]
    public class AppUpdateTests
    {
        [Theory]
        [InlineData("1.2.9.0", "1.2.10.0", "1.2.10.0")]
        [InlineData("1.0.9.0", "1.2.3.0", null)]
        public void UpdateCheckOffersTheNewestReleaseOnlyWhenNewer(string first, string second, string offered)
        {
            var appVersion = new Version(1, 2, 3, 0);
            // A new GUID per run keeps runs from sharing or reusing an appcast folder.
            string folder = Path.Combine(Path.GetTempPath(), "AppUpdateTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, AppcastServer.AppcastFile),
                "<rss version=\"2.0\" xmlns:sparkle=\"http://www.andymatuschak.org/xml-namespaces/sparkle\"><channel>" +
                Item(first) + Item(second) + "</channel></rss>");

            using (var server = new AppcastServer(folder))
            {
                server.Start();
                DdsProvider.Initialize(new Dictionary<string, string> { { "DDSBase", server.BaseAddress } },
                    "EvviLio", appVersion, new Version(10, 0));
                try
                {
                    // Sparkle builds its requests through AppUpdateServer's factory, so the
                    // appcast fetch goes to whatever DDSBase names.
                    var sparkle = new Sparkle(new AppUpdateServer().GetHttpWebRequest, appVersion);
                    AppCastItem detected = null;
                    // The event's item is captured so it can be compared with the value
                    // CheckForUpdate returns.
                    sparkle.UpdateDetected += (sender, e) => detected = e.LatestVersion;
                    sparkle.AddExtraInfoToProfile("usesWLAN", "FALSE");

                    AppCastItem latest = sparkle.CheckForUpdate();

                    // Exactly one profile must reach the server per check, carrying the extra
                    // entry added before the check, as JSON.
                    Assert.Equal("{\"usesWLAN\":\"FALSE\"}", Assert.Single(server.Profiles));
                    if (offered != null)
                    {
                        Assert.Equal(new Version(offered), latest.Version);
                        // The download link comes from the enclosure url written by Item.
                        Assert.Equal("http://127.0.0.1/EvviLio-" + offered + ".exe", latest.DownloadLink);
                        Assert.Same(latest, detected);
                    }
                    else
                    {
                        Assert.Null(latest);
                        Assert.Null(detected);
                    }
                }
                finally
                {
                    DdsProvider.Uninitialize();
                    Directory.Delete(folder, true);
                }
            }
        }

        /// <summary>
        /// Builds one appcast item; its sparkle:version attribute is the version the updater
        /// compares with the app's.
        /// </summary>
        private static string Item(string version)
        {
            return "<item><title>EvviLio " + version + "</title><enclosure url=\"http://127.0.0.1/EvviLio-" + version +
                ".exe\" sparkle:version=\"" + version + "\" /></item>";
        }
    }
}
