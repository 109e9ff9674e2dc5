/*
 * Checks how the manager from DeviceManagerFactory merges interface events from discoverers into
 * devices. TestDiscoverer raises found and lost events directly, each keyed by a "MAC" identifier,
 * and TestInterface registers its own priority. Interfaces with the same MAC form one device,
 * whose best interface for a protocol follows priority. A device is dropped and reported lost only
 * when its last interface goes, unless the interface warned beforehand that a loss was coming.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DeviceLibrary.Common;
using DeviceLibrary.Core;
using DeviceLibrary.Core.CustomEventArgs;
using DeviceLibrary.Core.DeviceInterfaces;
using Xunit;

namespace Tests
{
    /// <summary>
    /// An empty protocol type, so BestInterfaceForProtocol has something to select TestInterface
    /// by.
    /// </summary>
    public interface ITestProtocol : IDeviceInterface
    {
    }

    public class DeviceManagerTests
    {
        private class TestInterface : DeviceInterface, ITestProtocol
        {
            private readonly string _id;

            public TestInterface(string id, int priority)
            {
                _id = id;
                // Registers the priority the device uses to rank this interface against the others
                // for the same protocol.
                RegisterPriorityForInterface(this, priority);
            }

            public override string DeviceIdentifier { get { return _id; } }
            public override void Init() { }
            public void Cleanup() { }

            /// <summary>
            /// Raises the expect-loss notice for this interface's identifier, as a channel would
            /// before a reset.
            /// </summary>
            public void ExpectLoss()
            {
                RaiseExpectLossOfInterfaces(DeviceIdentifier);
            }
        }

        /// <summary>
        /// The events stay null until the manager subscribes, so Find or Lose called before
        /// AddDeviceInterfaceDiscoverer throws a NullReferenceException.
        /// </summary>
        private class TestDiscoverer : IDeviceInterfaceDiscoverer
        {
            public void StartInterfaceDiscovery() { }
            public void StopInterfaceDiscovery() { }
            public void ForceRescan() { }
            public event EventHandler<InterfaceFoundEventArgs> DidDiscoverDeviceInterface;
            public event EventHandler<InterfaceLostEventArgs> DidLoseDeviceInterface;

            public void Find(IDeviceInterface inter, string mac)
            {
                DidDiscoverDeviceInterface(this, new InterfaceFoundEventArgs(inter, Id(mac)));
            }

            public void Lose(IDeviceInterface inter, string mac)
            {
                DidLoseDeviceInterface(this, new InterfaceLostEventArgs(inter, Id(mac)));
            }

            /// <summary>
            /// Each call builds a new identifier object; equal MAC strings still have to map to one
            /// device.
            /// </summary>
            private static IDeviceIdentifier Id(string mac)
            {
                return new DeviceIdentifier(new Dictionary<string, string> { { "MAC", mac } });
            }
        }

        [Fact]
        public void InterfacesOfOneDeviceFromTwoDiscoverersMergeAndBestIsHighestPriority()
        {
            IDeviceManager manager = ((IDeviceManagerFactory)new DeviceManagerFactory()).GetDeviceManager();
            var upnp = new TestDiscoverer();
            var hid = new TestDiscoverer();
            manager.AddDeviceInterfaceDiscoverer(upnp);
            manager.AddDeviceInterfaceDiscoverer(hid);
            // Handlers are attached after StartDiscovery but before any Find, so they see every
            // event.
            manager.StartDiscovery();
            var found = new List<IDevice>();
            var updated = new List<IDevice>();
            var lost = new List<IDevice>();
            manager.DidDiscoverDevice += (s, e) => found.Add(e.NewDevice);
            manager.DidUpdateDevice += (s, e) => updated.Add(e.UpdatedDevice);
            manager.DidLoseDevice += (s, e) => lost.Add(e.LostDevice);

            var low = new TestInterface("low", DeviceInterface.LowPriority);
            var high = new TestInterface("high", DeviceInterface.HighPriority);
            upnp.Find(low, "00:11:22:33:44:55");
            // The second discoverer reports the same MAC, so its interface joins the existing
            // device instead of creating a new one.
            hid.Find(high, "00:11:22:33:44:55");

            Assert.Single(manager.Devices);
            Assert.Single(found);
            // The first find creates the device, and the second raises one update for that same
            // device object.
            Assert.Same(found[0], updated.Single());
            Assert.Same(high, found[0].BestInterfaceForProtocol<ITestProtocol>());

            // Losing one of two interfaces keeps the device, and the best interface falls back to
            // the low-priority one.
            hid.Lose(high, "00:11:22:33:44:55");
            Assert.Same(low, found[0].BestInterfaceForProtocol<ITestProtocol>());
            Assert.Empty(lost);

            // The last interface is gone, so the device is reported lost and removed.
            upnp.Lose(low, "00:11:22:33:44:55");
            Assert.Same(found[0], lost.Single());
            Assert.Empty(manager.Devices);
        }

        /// <summary>
        /// A device whose channel warns, here twice, that it is about to go is kept while it
        /// resets; once it is back, its next loss is reported.
        /// </summary>
        [Fact]
        public void ADeviceExpectedToResetIsKeptAndOnceBackItsNextLossIsReported()
        {
            // The MAC also serves as the interface's identifier, which the expect-loss notice
            // names.
            const string Mac = "00:11:22:33:44:55";
            IDeviceManager manager = ((IDeviceManagerFactory)new DeviceManagerFactory()).GetDeviceManager();
            var upnp = new TestDiscoverer();
            manager.AddDeviceInterfaceDiscoverer(upnp);
            var lost = new List<IDevice>();
            manager.DidLoseDevice += (s, e) => lost.Add(e.LostDevice);

            var resetting = new TestInterface(Mac, DeviceInterface.MediumPriority);
            upnp.Find(resetting, Mac);
            resetting.ExpectLoss();
            // A second notice for the same device is expected to behave like one; the single loss
            // that follows is still absorbed.
            resetting.ExpectLoss();
            upnp.Lose(resetting, Mac);
            Assert.Empty(lost);
            Assert.Single(manager.Devices);

            var back = new TestInterface(Mac, DeviceInterface.MediumPriority);
            // A new interface for the same MAC brings the device back; its loss is reported, so
            // the earlier warning does not carry over.
            upnp.Find(back, Mac);
            upnp.Lose(back, Mac);
            Assert.Single(lost);
            Assert.Empty(manager.Devices);
        }

        [Fact]
        public void InterfacesOfDifferentDevicesStayApart()
        {
            IDeviceManager manager = ((IDeviceManagerFactory)new DeviceManagerFactory()).GetDeviceManager();
            var upnp = new TestDiscoverer();
            manager.AddDeviceInterfaceDiscoverer(upnp);
            upnp.Find(new TestInterface("a", DeviceInterface.MediumPriority), "00:11:22:33:44:55");
            upnp.Find(new TestInterface("b", DeviceInterface.MediumPriority), "66:77:88:99:AA:BB");

            // Different MACs give two devices even though both interfaces have the same priority
            // and protocol.
            Assert.Equal(2, manager.Devices.Count);
        }
    }
}
