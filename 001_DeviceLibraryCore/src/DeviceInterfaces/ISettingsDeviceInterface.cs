/*
 * Renames a device and reports the outcome to a bool callback.
 */
using System;

namespace DeviceLibrary.Core.DeviceInterfaces
{
    public interface ISettingsDeviceInterface : IDeviceInterface
    {
        void UpdateName(string name, Action<bool> callback);
    }
}
