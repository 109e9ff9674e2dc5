using System.Threading;
using System.Windows.Interop;
using EvviLio.Interfaces.Model;
using RenviNix;

namespace EvviLio.Classes
{
    /// <summary>
    /// The program's model (App.Instance.Model): speaker discovery and the speakers it has found.
    /// </summary>
    public class AppModel : IAPWiFiDeviceDiscoveredModel
    {
        private int _restarting;

        /// <param name="windowSource">The main window's source; USB discovery listens on it.</param>
        public AppModel(HwndSource windowSource)
        {
            SpeakerDiscoveryFactory = new SpeakerDiscoveryFactory(windowSource);
            Carousel = new Carousel(SpeakerDiscoveryFactory);
        }

        public SpeakerDiscoveryFactory SpeakerDiscoveryFactory { get; private set; }

        public Carousel Carousel { get; private set; }

        public bool StartScanning()
        {
            return SpeakerDiscoveryFactory.StartScanning();
        }

        public void StopScanning()
        {
            SpeakerDiscoveryFactory.StopScanning(null);
        }

        /// <summary>
        /// Forgets the speakers found and starts discovery anew once every discoverer has stopped,
        /// so each speaker still there is reported found again. A restart asked for while one is
        /// under way is that one.
        /// </summary>
        public void RestartScanning()
        {
            if (Interlocked.Exchange(ref _restarting, 1) == 1)
            {
                return;
            }
            Carousel.Clear();
            SpeakerDiscoveryFactory.StopScanning(factory =>
            {
                factory.StartScanning();
                Interlocked.Exchange(ref _restarting, 0);
            });
        }
    }
}
