/*
 * Exposes paired devices as strings plus a clear operation, paired with CanClearPairedDeviceList.
 */
using System.Collections.Generic;

namespace DeviceLibrary.Core.DeviceInterfaces
{
    public interface IPairedDeviceInterface : IDeviceInterface
    {
        bool CanClearPairedDeviceList { get; }
        IEnumerable<string> PairedDeviceList { get; }
        void ClearPairedDeviceList();
    }
}
