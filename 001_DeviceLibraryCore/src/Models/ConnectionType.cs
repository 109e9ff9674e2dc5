/*
 * Link medium for a network; Unknown is -1, so an unset value of zero means Wireless.
 */
namespace DeviceLibrary.Core.Models
{
    public enum ConnectionType
    {
        Unknown = -1,
        Wireless,
        Wired
    }
}
