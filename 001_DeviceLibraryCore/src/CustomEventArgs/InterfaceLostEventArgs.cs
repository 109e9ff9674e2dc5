/*
 * Event data for DidLoseDeviceInterface that pairs one or more lost interfaces with the identifier
 * of the device they were removed from.
 */
using DeviceLibrary.Core.DeviceInterfaces;
using System;
using System.Collections.Generic;

namespace DeviceLibrary.Core.CustomEventArgs
{
    public class InterfaceLostEventArgs : EventArgs
    {
        public IEnumerable<IDeviceInterface> LostInterfaces;
        public IDeviceIdentifier DeviceIdentifier;

        /// <summary>
        /// Wraps the single interface in a one-element list, so handlers read LostInterfaces as a
        /// sequence whichever constructor was used.
        /// </summary>
        public InterfaceLostEventArgs(IDeviceInterface remInterface, IDeviceIdentifier deviceIdentifier)
        {
            LostInterfaces = new List<IDeviceInterface>() { remInterface };
            DeviceIdentifier = deviceIdentifier;
        }

        /// <summary>
        /// Stores the caller's sequence by reference without copying it, so later changes to that
        /// collection show through LostInterfaces.
        /// </summary>
        public InterfaceLostEventArgs(IEnumerable<IDeviceInterface> remInterfaces, IDeviceIdentifier deviceIdentifier)
        {
            LostInterfaces = remInterfaces;
            DeviceIdentifier = deviceIdentifier;
        }
    }
}
