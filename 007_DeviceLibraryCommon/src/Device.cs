/*
 * Keeps the protocol channels that make up one device, grouped under each interface name they
 * implement, so a caller can ask for the preferred channel for a protocol. AddInterface and
 * RemoveInterface read the runtime interfaces of a channel and keep one list per interface name,
 * sorted so the highest-priority channel comes first. BestInterfaceForProtocol returns the head of
 * the list for the requested interface's name. HasInterfaces reports whether any list still holds
 * a channel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DeviceLibrary.Core;
using DeviceLibrary.Core.DeviceInterfaces;
using Logger.Core;

namespace DeviceLibrary.Common
{
    internal class Device:IDevice
    {

        /// <summary>
        /// Keys are simple type names, not full names, so two interfaces with the same name in
        /// different namespaces share one list. Each list is ordered by descending priority.
        /// </summary>
        internal Dictionary<string, List<IDeviceInterface>> Interfaces { get; private set; }
        private static readonly ILog Log = LogManager.GetLogger<Device>();

        private readonly List<string> _ignoredInterfaces;

        /// <summary>
        /// A dictionary passed in is used as-is, so the caller and this device see the same
        /// changes.
        /// </summary>
        internal Device(Dictionary<string, List<IDeviceInterface>> interfaceDictionary = null)
        {
            Interfaces = interfaceDictionary ?? new Dictionary<string, List<IDeviceInterface>>();

            // These names are skipped in both add and remove, so base and marker interfaces never
            // become protocol keys.
            _ignoredInterfaces = new List<string>(){
                "IDeviceInterface", 
                "INotifyPropertyChanged",
                "IHidInterface", 
            };
        }

        /// <summary>
        /// Example: if channels with priorities 300 and 100 both implement the requested interface,
        /// its list is [300, 100] and the 300 channel is returned.
        /// </summary>
        T IDevice.BestInterfaceForProtocol<T>()
        {
            // Only interface types can be keys, so a class type argument returns default(T), which
            // is null for reference types.
            if (!typeof(T).IsInterface)
            {
                Log.Warn("T was not an interface");
                return default(T);
            }

            var interfaceName = typeof (T).Name;

            if (Interfaces.ContainsKey(interfaceName))
                return (T)(object)Interfaces[interfaceName][0];
            else
            {
                Log.DebugFormat("T is interface [{0}] - NOT Found", interfaceName);
                return default(T);
            }

        }

        void IDevice.AddInterface(IDeviceInterface newInterface)
        {
            Log.Debug("Beginning to AddInterface");

            // GetInterfaces includes inherited interfaces, so one channel can be filed under
            // several keys.
            foreach (var inter in newInterface.GetType().GetInterfaces())
            {
                var interName = inter.Name;
                if(_ignoredInterfaces.Contains(interName)) continue;

                Log.DebugFormat("AddInterface checking interface [{0}]", interName);

                if (!Interfaces.ContainsKey(interName))
                {
                    Log.DebugFormat("Interface [{0}] not found, creating new", interName);
                    Interfaces[interName] = new List<IDeviceInterface>();
                }
                // This skips a channel that is already listed, so adding it again leaves the list
                // unchanged and it is not re-sorted.
                if (!Interfaces[interName].Contains(newInterface))
                {
                    Log.DebugFormat("Interface [{0}] not on Interfaces - adding", interName);
                    Interfaces[interName].Add(newInterface);
                    // Each entry is ranked by its own registered priority; channels not derived
                    // from DeviceInterface rank as 0. The sort is stable, so equal priorities keep
                    // insertion order.
                    Interfaces[interName] = Interfaces[interName].OrderByDescending(o =>
                                                                                    {
                                                                                        var device = o as DeviceInterface;
                                                                                        return device != null ? device.PriorityForInterface(o) : 0;
                                                                                    }).ToList();
                }
            }
        }

        void IDevice.RemoveInterface(IDeviceInterface remInterface)
        {
            Log.Debug("Beginning to RemoveInterface");
            foreach (var inter in remInterface.GetType().GetInterfaces())
            {                
                var interName = inter.Name;
                if(_ignoredInterfaces.Contains(interName)) continue;

                Log.DebugFormat("RemoveInterface checking interface [{0}]", interName);

                if (Interfaces.ContainsKey(interName))
                {
                    Log.DebugFormat("Interface [{0}] is known on device", interName);
                    var interfaceList = Interfaces[interName];
                    if (interfaceList != null)
                    {
                        Log.DebugFormat("Interfaces at [{0}] is not empty removing [{0}]", interName);
                        interfaceList.Remove(remInterface);
                    }

                    // An empty key is dropped because BestInterfaceForProtocol reads element 0 and
                    // would throw on an empty list.
                    if (Interfaces[interName].Count == 0)
                    {
                        Log.DebugFormat("Interfaces at [{0}] is now empty, clearing", interName);
                        Interfaces.Remove(interName);
                    }
                }
            }
        }

        bool IDevice.HasInterfaces()
        {
            // This is true only when at least one list is non-null and non-empty.
            return Interfaces.Select(item => Interfaces[item.Key]).Any(interfaceList => interfaceList != null && interfaceList.Count > 0);
        }
    }
}
