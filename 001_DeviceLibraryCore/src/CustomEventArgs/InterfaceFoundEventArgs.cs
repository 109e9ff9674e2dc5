/*
 * Event data for DidDiscoverDeviceInterface that pairs one or more newly found interfaces with the
 * identifier of the device they belong to.
 */
using DeviceLibrary.Core.DeviceInterfaces;
using System;
using System.Collections.Generic;

namespace DeviceLibrary.Core.CustomEventArgs
{
    public class InterfaceFoundEventArgs : EventArgs
    {
        public IEnumerable<IDeviceInterface> NewInterfaces;
        public IDeviceIdentifier DeviceIdentifier;

        /// <summary>
        /// Wraps the single interface in a one-element list, so handlers read NewInterfaces as a
        /// sequence whichever constructor was used.
        /// </summary>
        public InterfaceFoundEventArgs(IDeviceInterface newInterface, IDeviceIdentifier deviceIdentifier)
        {
            NewInterfaces = new List<IDeviceInterface>() { newInterface };
            DeviceIdentifier = deviceIdentifier;
        }

        /// <summary>
        /// Stores the caller's sequence by reference without copying it, so later changes to that
        /// collection show through NewInterfaces.
        /// </summary>
        public InterfaceFoundEventArgs(IEnumerable<IDeviceInterface> newInterfaces, IDeviceIdentifier deviceIdentifier)
        {
            NewInterfaces = newInterfaces;
            DeviceIdentifier = deviceIdentifier;
        }
    }
}
