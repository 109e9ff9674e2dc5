using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using Logger.Core;
using RenviNix.Interfaces;

namespace EvviLio.Classes.Controller
{
    /// <summary>
    /// The speakers, by MAC address, for which the user chose not to be asked again to register
    /// them or to update their firmware. A permanent choice is saved at once to a file under the
    /// user's application data and read back on the next start; a temporary one lasts until the
    /// program ends.
    /// </summary>
    static class SettingsController
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly string SettingsDirectory = string.Format(CultureInfo.InvariantCulture, "{0}\\Ixtemex & Norbetix", Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)));

        private static readonly string SettingsFile = string.Format(CultureInfo.InvariantCulture, "{0}\\settings.srl", SettingsDirectory);

        private static readonly object _lock = new object();

        private static readonly IgnoredSpeakers _saved = Load();

        private static readonly IgnoredSpeakers _temporary = new IgnoredSpeakers();

        public static void AddIgnoredRegisterSpeaker(ISpeakerDevice pDevice, bool temporary)
        {
            lock (_lock)
            {
                if (temporary)
                {
                    _temporary.Register.Add(pDevice.MacAddress);
                }
                else if (_saved.Register.Add(pDevice.MacAddress))
                {
                    Save();
                }
            }
        }

        public static bool IsRegisterIgnored(ISpeakerDevice pDevice)
        {
            lock (_lock)
            {
                return _saved.Register.Contains(pDevice.MacAddress) || _temporary.Register.Contains(pDevice.MacAddress);
            }
        }

        public static void AddIgnoredFirmwareSpeaker(ISpeakerDevice pDevice, bool temporary)
        {
            lock (_lock)
            {
                if (temporary)
                {
                    _temporary.Firmware.Add(pDevice.MacAddress);
                }
                else if (_saved.Firmware.Add(pDevice.MacAddress))
                {
                    Save();
                }
            }
        }

        public static bool IsFirmwareIgnored(ISpeakerDevice pDevice)
        {
            lock (_lock)
            {
                return _saved.Firmware.Contains(pDevice.MacAddress) || _temporary.Firmware.Contains(pDevice.MacAddress);
            }
        }

        /// <summary>
        /// A missing or unreadable file gives an empty set, so every speaker is asked about again.
        /// </summary>
        private static IgnoredSpeakers Load()
        {
            try
            {
                if (File.Exists(SettingsFile))
                {
                    using (Stream stream = File.OpenRead(SettingsFile))
                    {
                        return (IgnoredSpeakers)new BinaryFormatter().Deserialize(stream);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
            return new IgnoredSpeakers();
        }

        /// <summary>
        /// A failed write is logged; the choice still holds until the program ends.
        /// </summary>
        private static void Save()
        {
            try
            {
                Directory.CreateDirectory(SettingsDirectory);
                using (Stream stream = File.Open(SettingsFile, FileMode.Create))
                {
                    new BinaryFormatter().Serialize(stream, _saved);
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
        }

        [Serializable]
        private class IgnoredSpeakers
        {
            public readonly HashSet<string> Register = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public readonly HashSet<string> Firmware = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
