using System.Collections.Generic;
using System.Text;
using DeviceLibrary.Core;
using Logger.Core;
using System.Linq;

namespace DeviceLibrary.Common
{
    /// <summary>
    /// A DeviceIdentifier. An identifier that is generated from a DeviceInterface. It has an
    ///  internal dictionary, and can be compared against other DeviceIdentifiers. 
    /// </summary>
    public class DeviceIdentifier: IDeviceIdentifier
    {
        private readonly Dictionary<string, string> _deviceIdentifierData;
        private static readonly ILog Log = LogManager.GetLogger<DeviceIdentifier>();

        /// <summary>
        /// Constructor for a new device identifier. This requires a Dictionary of data that is used
        ///  for the comparison on other DeviceIdentifiers.
        /// </summary>
        /// <param name="val">
        /// A Dictionary containing relevent information on the device that this identifier represents, 
        /// used for other identifier comparisons. This data can be anything relavent to the device thats unique,
        /// such as serial number.
        /// </param>
        public DeviceIdentifier(Dictionary<string, string> val)
        {
            _deviceIdentifierData = val;
        }

        IDictionary<string, string> IDeviceIdentifier.DeviceIdentifierData { get { return _deviceIdentifierData; } }

        bool IDeviceIdentifier.IsEqual(string val)
        {
            if (string.IsNullOrEmpty(val) || _deviceIdentifierData == null) return false;
            // Matches if any stored value equals the given string, whatever its key.
            return _deviceIdentifierData.Any(item => item.Value.Equals(val));
        }

        /// <summary>
        /// Two identifiers match when any key present in both has a value of the other's that
        /// appears anywhere among this identifier's values; one shared entry is enough, so matching
        /// is not symmetric in general.
        /// </summary>
        bool IDeviceIdentifier.IsEqual(IDeviceIdentifier val)
        {
            if (val == null || _deviceIdentifierData == null)
                return false;

            var retVal = false;

            foreach (var ido in val.DeviceIdentifierData)
            {
                Log.DebugFormat("Evaluating [{0}] - [{1}]", ido.Key, ido.Value);
                var deviceIdentifier = this as IDeviceIdentifier;
                // A key of the other identifier missing here is skipped rather than failing the
                // match.
                if (!_deviceIdentifierData.ContainsKey(ido.Key) || !deviceIdentifier.IsEqual(ido.Value)) continue;
                Log.DebugFormat("Found a match at [{0}] - [{1}]", ido.Key, ido.Value);

                retVal = true;
                break;
            }
            return retVal;
        }


        /// <summary>
        /// Throws if the identifier was built with a null dictionary.
        /// </summary>
        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.Append(" ");
            foreach (var data in _deviceIdentifierData)
            {
                builder.AppendFormat("[{0} - {1}] ", data.Key, data.Value);
            }
            return builder.ToString();
        }
            
    }
}
