/*
 * Detects the Windows edition once and exposes it through a singleton. The private constructor
 * runs when the static instance is created and calls GetOsInfo. GetOsInfo maps
 * Environment.OSVersion's platform and its major and minor numbers to a name, setting the IsXp and
 * AboveWin8 flags along the way. Name is empty for any combination the switches do not list.
 */
using System;
using System.Globalization;

namespace EvviLio.Common {
    public sealed class OsVersion {
        private static readonly OsVersion _instance = new OsVersion();
        private OsVersion() {
            Name = GetOsInfo();
        }

        public static OsVersion Instance { get { return _instance; } }

        /// <summary>
        /// Both flags are set only during construction, by GetOsInfo, and stay false on
        /// unrecognized versions.
        /// </summary>
        public bool IsXp { get; private set; }
        public bool AboveWin8 { get; private set; }

        public string Name { get; private set; }

        private string GetOsInfo() {
            var ov = Environment.OSVersion;
            var ver = ov.Version;

            var edition = "";
            if (ov.Platform == PlatformID.Win32Windows) {
                switch (ver.Minor) {
                    case 0:
                        edition = "95";
                        break;
                    case 10:
                        edition = ver.Revision.ToString(CultureInfo.InvariantCulture) == "2222A" ? "98SE" : "98";
                        break;
                    case 90:
                        edition = "Me";
                        break;
                }
            } else if (ov.Platform == PlatformID.Win32NT) {
                // For NT, major 5 minor 0 is 2000 and any other major-5 minor is XP; major 6
                // minors 0 to 3 map to Vista through 8.1.
                switch (ver.Major) {
                    case 3:
                        edition = "NT 3.51";
                        break;
                    case 4:
                        edition = "NT 4.0";
                        break;
                    case 5: {
                        if (ver.Minor == 0) {
                            edition = "2000";
                        } else {
                            edition = "XP";
                            IsXp = true;
                        }
                        break;
                    }
                    case 6: {
                        switch (ver.Minor) {
                            case 0:
                                edition = "Vista";
                                break;
                            case 1:
                                edition = "7";
                                break;
                            case 2:
                                edition = "8";
                                AboveWin8 = true;
                                break;
                            case 3:
                                edition = "8.1";
                                AboveWin8 = true;
                                break;
                            default:
                                // Major 6 with a minor above 3 sets AboveWin8 but leaves the
                                // edition empty, so Name is empty.
                                if (ver.Minor > 3) {
                                    AboveWin8 = true;
                                }
                                break;
                        }
                        break;
                    }
                    case 10:
                        edition = "10";
                        break;
                }
            }
            // The Windows prefix and the service pack text are added only when an edition was
            // found; for example, 6.1 with a service pack gives Windows 7 followed by that text.
            if (!string.IsNullOrEmpty(edition)) {
                edition = "Windows " + edition;
                if (!string.IsNullOrEmpty(ov.ServicePack)) {
                    edition += " " + ov.ServicePack;
                }
            }
            return edition;
        }
    }
}
