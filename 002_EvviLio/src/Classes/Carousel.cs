using System;
using System.Collections.Generic;
using System.Linq;
using RenviNix;
using RenviNix.Interfaces;

namespace EvviLio.Classes
{
    /// <summary>
    /// The speakers discovery has found and not lost, readable from any thread. A speaker can be
    /// seen twice at once, on its own access point and on the network (while it joins), so each
    /// MAC address has a place for either.
    /// </summary>
    public class Carousel
    {
        private readonly Dictionary<string, ISpeakerDevice> _speakers = new Dictionary<string, ISpeakerDevice>(StringComparer.OrdinalIgnoreCase);

        public Carousel(SpeakerDiscoveryFactory speakerDiscoveryFactory)
        {
            speakerDiscoveryFactory.OnDeviceFound += SpeakerDiscoveryFactory_OnDeviceFound;
            speakerDiscoveryFactory.OnDeviceLost += SpeakerDiscoveryFactory_OnDeviceLost;
        }

        public IList<ISpeakerDevice> Speakers
        {
            get
            {
                lock (_speakers)
                {
                    return _speakers.Values.ToList();
                }
            }
        }

        /// <summary>
        /// The speaker with this MAC address on the home network (wired or Wi-Fi), or null; with
        /// connectedOnly, only while it is connected.
        /// </summary>
        public ISpeakerDevice GetLanSpeaker(string macAddress, bool connectedOnly)
        {
            ISpeakerDevice speaker;
            lock (_speakers)
            {
                _speakers.TryGetValue(Key(macAddress, true), out speaker);
            }
            return speaker != null && (!connectedOnly || speaker.IsConnected) ? speaker : null;
        }

        internal void Clear()
        {
            lock (_speakers)
            {
                _speakers.Clear();
            }
        }

        private static bool OnLan(ISpeakerDevice speaker)
        {
            return speaker.ConnectionType == SpeakerConnectionType.WiredConnection ||
                   speaker.ConnectionType == SpeakerConnectionType.WirelessConnection;
        }

        private static string Key(string macAddress, bool onLan)
        {
            return macAddress.Replace(":", "") + (onLan ? "/lan" : "/other");
        }

        private void SpeakerDiscoveryFactory_OnDeviceFound(ISpeakerDevice pDevice)
        {
            lock (_speakers)
            {
                _speakers[Key(pDevice.MacAddress, OnLan(pDevice))] = pDevice;
            }
        }

        /// <summary>As in the speaker list, a loss reported for an older device keeps a newer one.</summary>
        private void SpeakerDiscoveryFactory_OnDeviceLost(ISpeakerDevice pDevice)
        {
            string key = Key(pDevice.MacAddress, OnLan(pDevice));
            lock (_speakers)
            {
                ISpeakerDevice known;
                if (_speakers.TryGetValue(key, out known) && known.CreatedDateTime <= pDevice.CreatedDateTime)
                {
                    _speakers.Remove(key);
                }
            }
        }
    }
}
