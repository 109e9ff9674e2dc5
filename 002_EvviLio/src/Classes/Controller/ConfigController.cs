using System.Configuration;

namespace EvviLio.Classes.Controller
{
    /// <summary>
    /// Switches read from the appSettings of the program's config file. A missing key, or any
    /// value other than "true", leaves the switch off.
    /// </summary>
    static class ConfigController
    {
        /// <summary>
        /// Shows the speaker's own name even before it is set up, instead of the product name.
        /// </summary>
        public static bool ShowFactoryName
        {
            get { return IsOn("ShowFactoryName"); }
        }

        /// <summary>
        /// Shortens the wait on the "the light should briefly pulse" step from 45 s to 1 s.
        /// </summary>
        public static bool DisableLedPulseTimer
        {
            get { return IsOn("DisableLedPulseTimer"); }
        }

        /// <summary>
        /// Shows the MCU firmware version on the device info tab.
        /// </summary>
        public static bool ShowMcuVersion
        {
            get { return IsOn("ShowMcuVersion"); }
        }

        /// <summary>
        /// Keeps the "add a new speaker" entry shown even while speakers waiting for setup are listed.
        /// </summary>
        public static bool AlwaysShowAddDevice
        {
            get { return IsOn("AlwaysShowAddDevice"); }
        }

        private static bool IsOn(string key)
        {
            bool value;
            return bool.TryParse(ConfigurationManager.AppSettings[key], out value) && value;
        }
    }
}
