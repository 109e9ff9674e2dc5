using System;
using System.Configuration;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

using RenviNix.Interfaces;

using Logger.Core;

namespace RenviNix.Classes
{
    /// <summary>
    /// Finds a speaker that answers at one known address: by default 192.168.10.1, the address a
    /// speaker has on its own access point, so a PC joined to that network sees it even where UPnP
    /// finds nothing. The app setting "SpeakerPingAddress" (host, or host:port) replaces it.
    /// </summary>
    internal class SpeakerPingDiscovery : ISpeakerDiscovery
    {
        private const string DefaultAddress = "192.168.10.1";
        /// <summary>Time between two probes, counted from the end of the previous one.</summary>
        private const int ProbeIntervalMs = 5000;
        private const int ConnectTimeoutMs = 2000;

        private readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly string _address;
        private readonly object _scanLock = new object();
        private Timer _probeTimer;
        private bool _currentlyScanning;
        /// <summary>The speaker reported found and not yet lost, or null.</summary>
        private SpeakerDevice _foundDevice;

        public event deviceStateChange OnDeviceFound;
        public event deviceStateChange OnDeviceLost;

        internal SpeakerPingDiscovery()
        {
            _address = ConfigurationManager.AppSettings["SpeakerPingAddress"] ?? DefaultAddress;
        }

        public bool StartScanning()
        {
            lock (_scanLock)
            {
                if (_currentlyScanning)
                {
                    _log.Info("StartScanning:: Already scanning");
                    return false;
                }

                _log.InfoFormat("StartScanning:: Probing {0}", _address);
                _currentlyScanning = true;
                _probeTimer = new Timer(Probe, null, 0, Timeout.Infinite);
            }
            return true;
        }

        public void StopScanning(Action<ISpeakerDiscovery> stopScanningCallback)
        {
            lock (_scanLock)
            {
                _currentlyScanning = false;
                if (_probeTimer != null)
                {
                    _probeTimer.Dispose();
                    _probeTimer = null;
                }
            }

            // Called whether or not a scan was running, so the factory always counts this
            // discoverer as stopped.
            stopScanningCallback(this);
        }

        public void CreateTestDevice()
        {
        }

        /// <summary>
        /// One probe: a speaker that starts answering is read from its status page and reported
        /// found; the found speaker is reported lost once it no longer answers.
        /// </summary>
        private void Probe(object state)
        {
            try
            {
                bool answering = IsAnswering();
                if (answering && _foundDevice == null)
                {
                    SpeakerDevice device = CreatePingDevice();
                    if (device != null)
                    {
                        _foundDevice = device;
                        if (OnDeviceFound != null)
                        {
                            OnDeviceFound(device);
                        }
                    }
                }
                else if (!answering && _foundDevice != null)
                {
                    SpeakerDevice lostDevice = _foundDevice;
                    _foundDevice = null;
                    _log.InfoFormat("Probe:: {0} no longer answers at {1}", lostDevice.Name, _address);
                    if (OnDeviceLost != null)
                    {
                        OnDeviceLost(lostDevice);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.ErrorFormat("Probe:: ex {0}", ex);
            }
            finally
            {
                lock (_scanLock)
                {
                    if (_currentlyScanning && _probeTimer != null)
                    {
                        _probeTimer.Change(ProbeIntervalMs, Timeout.Infinite);
                    }
                }
            }
        }

        /// <summary>
        /// Whether the speaker's web server accepts a connection within the timeout; cheaper than
        /// a status read, whose retries take seconds when nothing answers.
        /// </summary>
        private bool IsAnswering()
        {
            var uri = new Uri("http://" + _address);
            using (var client = new TcpClient())
            {
                try
                {
                    IAsyncResult connecting = client.BeginConnect(uri.Host, uri.Port, null, null);
                    if (!connecting.AsyncWaitHandle.WaitOne(ConnectTimeoutMs))
                    {
                        return false;
                    }
                    client.EndConnect(connecting);
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Builds the device from the speaker's status page; null when the page cannot be read.
        /// The MAC address without colons serves as serial number and identifier, as it does for
        /// speakers found over UPnP.
        /// </summary>
        private SpeakerDevice CreatePingDevice()
        {
            try
            {
                var device = new SpeakerDevice();
                device.IPAddress = _address;
                device.UpdateDeviceDetailsFromStatusXml(true);
                device.SerialNo = device.MacAddress.Replace(":", "").ToUpperInvariant();
                device.UniqueDeviceIdentifier = device.SerialNo;
                device.ConnectionType = SpeakerConnectionType.PingConnection;
                _log.InfoFormat("CreatePingDevice:: Found {0} at {1}", device.Name, _address);
                return device;
            }
            catch (Exception ex)
            {
                _log.ErrorFormat("CreatePingDevice:: Could not read the speaker at {0} ex - {1}", _address, ex);
                return null;
            }
        }
    }
}
