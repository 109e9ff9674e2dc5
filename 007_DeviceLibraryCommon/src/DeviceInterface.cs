using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using DeviceLibrary.Core.DeviceInterfaces;

namespace DeviceLibrary.Common
{
    /// <summary>
    /// An abstract base class used on the growing body of DeviceInterfaces that map to a specific protocol.
    /// </summary>
    /// <remarks>
    /// Every DeviceInterface should derive from this class, and must provide an implementation of all it's
    /// members.
    /// </remarks>
    public abstract class DeviceInterface : INotifyPropertyChanged
    {
        #region Priorities

        /// <summary>
        /// A high priority for preferable interfaces. 300
        /// </summary>
        public const int HighPriority = 300;
        /// <summary>
        /// A medium priority, used for standard usage. 200
        /// </summary>
        public const int MediumPriority = 200;
        /// <summary>
        /// A low priority, used for un-preferred interfaces. 100
        /// </summary>
        public const int LowPriority = 100;
        /// <summary>
        /// No order in priority, default state for all other interfaces. 0
        /// </summary>
        public const int NoPriority = 0;


        /// <summary>
        /// Keyed by interface name, and the first registration for a name wins.
        /// </summary>
        private readonly Dictionary<string, int> _interfaceToPriorityDictionary = new Dictionary<string, int>();

        /// <summary>
        /// Provides the priority registered for the interfaces of a given interface. If none is registered,
        /// a default 'NoPriority' is reported.
        /// </summary>
        public int PriorityForInterface(IDeviceInterface deviceInterface)
        {
            foreach (var inter in deviceInterface.GetType().GetInterfaces())
            {
                if (_interfaceToPriorityDictionary.ContainsKey(inter.Name))
                    return _interfaceToPriorityDictionary[inter.Name];
            }
            return NoPriority;
        }

        /// <summary>
        /// Registers a priority for a given interface
        /// </summary>
        protected void RegisterPriorityForInterface(IDeviceInterface deviceInterface, int priority)
        {
            foreach (var inter in deviceInterface.GetType().GetInterfaces())
            {
                // Same skipped names as the device's ignored list, except IHidInterface.
                if (inter.Name == "INotifyPropertyChanged" || inter.Name == "IDeviceInterface") continue;
                if(_interfaceToPriorityDictionary.ContainsKey(inter.Name)) continue;

                _interfaceToPriorityDictionary.Add(inter.Name, priority);
            }
        }

        #endregion

        #region Abstract

        /// <summary>
        /// A unique identifier for the underlying interface.
        /// </summary>
        public abstract string DeviceIdentifier { get; }

        /// <summary>
        /// Initializes a given interface, this occurs when a DeviceInterfaceDiscoverer finds a matching potential device
        /// that has this DeviceInterface as 'bound'.
        /// </summary>
        public abstract void Init();

        #endregion

        /// <summary>
        /// This event is raised when a DeviceInterface knows is going be destroyed, generally this occurs when
        /// an interface has heard about an impending loss of connection.
        /// </summary>
        public event EventHandler<ExpectLossEventArgs> ExpectLossOfInterfaces;
        /// <summary>
        /// A helper method for the raising of the ExpectLossOfInterfaces event. 
        /// </summary>
        /// <param name="deviceId">The identifier of the device to expect to lose</param>
        protected virtual void RaiseExpectLossOfInterfaces(string deviceId)
        {
            // Copying the handler to a local avoids a race with unsubscription between the null
            // check and the call.
            var handler = ExpectLossOfInterfaces;
            if (handler != null) handler(this, new ExpectLossEventArgs(deviceId));
        }

        /// <summary>
        /// Event raised when a property of a DeviceInterface has changed
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// A helper method to call PropertyChanged and raising the event
        /// </summary>
        protected virtual void RaisePropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
