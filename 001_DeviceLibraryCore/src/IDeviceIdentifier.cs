/*
 * Identifies a device through key-value data and compares it against a string or another
 * identifier.
 */
using System.Collections.Generic;

namespace DeviceLibrary.Core
{
    public interface IDeviceIdentifier
    {
        IDictionary<string, string> DeviceIdentifierData { get; }

        bool IsEqual(string val);
        bool IsEqual(IDeviceIdentifier val);
    }
}
