/*
 * Works out once per process a display name for the running Windows version, such as "Windows 7
 * Service Pack 1", from Environment.OSVersion, plus flags for XP and for Windows 8 or later. The
 * private constructor runs only through the static field, so every caller of Instance shares the
 * same values. Versions the switch does not name leave Name empty, though a 6.x version with minor
 * above 3 still sets AboveWin8.
 */
#region

using System;
using System.Globalization;

#endregion

namespace RenviNix.Utils
{
    public sealed class OsVersion
    {
        // Singleton instance.
        private static readonly OsVersion _instance = new OsVersion();

        private OsVersion()
        {
            // Uses the Environment class to retrieve the OS specific version number.
            System.OperatingSystem os = Environment.OSVersion;
            Version vs = os.Version;
            string os_name = "";

            switch (os.Platform)
            {
                case PlatformID.Win32Windows:
                    {
                        // Minor 0, 10 and 90 are matched; any other leaves the name empty.
                        switch (vs.Minor)
                        {
                            case 0:
                                os_name = "95";
                                break;
                            case 10:
                                os_name = vs.Revision.ToString(CultureInfo.InvariantCulture) == "2222A"
                                    ? "98SE"
                                    : "98";
                                break;
                            case 90:
                                os_name = "Me";
                                break;
                        }
                        break;
                    }
                case PlatformID.Win32NT:
                    switch (vs.Major)
                    {
                        case 3:
                            os_name = "NT 3.51";
                            break;
                        case 4:
                            os_name = "NT 4.0";
                            break;
                        case 5:
                            // Major 5 with minor 0 is 2000; any other minor, such as 5.1 or 5.2,
                            // is named XP and sets IsXp.
                            if (vs.Minor == 0)
                                os_name = "2000";
                            else
                            {
                                os_name = "XP";
                                IsXp = true;
                            }
                            break;
                        case 6:
                            // Minors 2 and up set AboveWin8, but only 0 to 3 get a name, so 6.4
                            // sets the flag with an empty Name.
                            switch (vs.Minor)
                            {
                                case 0:
                                    os_name = "Vista";
                                    break;
                                case 1:
                                    os_name = "7";
                                    break;
                                case 2:
                                    os_name = "8";
                                    AboveWin8 = true;
                                    break;
                                case 3:
                                    os_name = "8.1";
                                    AboveWin8 = true;
                                    break;
                                default:
                                    if (vs.Minor > 3)
                                    {
                                        AboveWin8 = true;
                                    }
                                    break;
                            }
                            break;
                    }
                    break;
            }
            // The prefix and service pack are added only when a name was found: 6.1 with "Service
            // Pack 1" becomes "Windows 7 Service Pack 1".
            if (!string.IsNullOrEmpty(os_name))
            {
                os_name = "Windows " + os_name;
                if (!string.IsNullOrEmpty(os.ServicePack))
                {
                    os_name += " " + os.ServicePack;
                }
            }
            Name = os_name;
        }
        public static OsVersion Instance
        {
            get { return _instance; }
        }

        public bool IsXp { get; private set; }

        public bool AboveWin8 { get; private set; }

        public String Name { get; private set; }
    }
}
