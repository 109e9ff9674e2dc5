using System.Collections.Specialized;
using System.Configuration;
using System.Reflection;

namespace Tests
{
    internal static class AppSettings
    {
        /// <summary>
        /// Points a library's app setting at a stand-in (null removes it). Mono builds AppSettings
        /// afresh from its cached configuration on every read, .NET Framework hands out one cached,
        /// read-only collection.
        /// </summary>
        internal static void Set(string key, string value)
        {
            const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
            object system = typeof(ConfigurationManager).GetField("configSystem", Any)?.GetValue(null);
            var configuration = system?.GetType().GetProperty("Configuration", Any)?.GetValue(system, null) as Configuration;
            if (configuration != null)
            {
                configuration.AppSettings.Settings.Remove(key);
                if (value != null)
                    configuration.AppSettings.Settings.Add(key, value);
                return;
            }
            NameValueCollection settings = ConfigurationManager.AppSettings;
            typeof(NameObjectCollectionBase).GetProperty("IsReadOnly", Any).SetValue(settings, false, null);
            if (value == null)
                settings.Remove(key);
            else
                settings[key] = value;
        }
    }
}
