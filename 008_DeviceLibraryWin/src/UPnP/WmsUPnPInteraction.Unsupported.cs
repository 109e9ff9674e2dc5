/*
 * Supplies the IUPnPInteraction members of the partial WmsUPnPInteraction class as explicit
 * interface implementations, so they are reachable only through an IUPnPInteraction reference and
 * never on the class itself. None of them touches the device or any field, and each call builds
 * its answer fresh.
 */
using System.Collections.Generic;
using DeviceLibrary.Core.DeviceInterfaces;
using DeviceLibrary.Core.Models;

namespace DeviceLibrary.Win.UPnP
{
    /// <summary>
    /// No command protocol exists for WMS devices, so every query answers "unsupported": empty
    /// values, Unknown types, empty lists, and false for every change.
    /// </summary>
    partial class WmsUPnPInteraction
    {
        /// <summary>
        /// Empty strings rather than null, so callers can display or compare these values without
        /// null checks.
        /// </summary>
        string IUPnPInteraction.GetFriendlyName() { return ""; }

        string IUPnPInteraction.GetFirmwareVersion() { return ""; }

        string IUPnPInteraction.GetUuid() { return ""; }

        string IUPnPInteraction.GetMacAddress() { return ""; }

        string IUPnPInteraction.GetSerial() { return ""; }

        string IUPnPInteraction.GetCurrentSsid() { return ""; }

        string IUPnPInteraction.GetWlanRssi() { return ""; }

        string IUPnPInteraction.GetIpAddress() { return ""; }

        string IUPnPInteraction.GetSubnet() { return ""; }

        string IUPnPInteraction.GetGateway() { return ""; }

        string IUPnPInteraction.GetPrimaryDns() { return ""; }

        string IUPnPInteraction.GetSecondaryDns() { return ""; }

        /// <summary>
        /// False here means only that nothing was read, not that the device uses static addressing;
        /// the Unknown answers beside it mark the same lack of data.
        /// </summary>
        bool IUPnPInteraction.GetIsUsingDhcp() { return false; }

        WlanAuthorizationType IUPnPInteraction.GetAuthType() { return WlanAuthorizationType.Unknown; }

        WlanEncryptionType IUPnPInteraction.GetEncryptionType() { return WlanEncryptionType.Unknown; }

        NetworkConnectionType IUPnPInteraction.GetConnectionType() { return NetworkConnectionType.Unknown; }

        /// <summary>
        /// A new empty list on every call, so a caller that adds to it changes nothing shared.
        /// </summary>
        IList<NetworkModel> IUPnPInteraction.GetWirelessNetworks() { return new List<NetworkModel>(); }

        IList<string> IUPnPInteraction.GetPairedDeviceList() { return new List<string>(); }

        bool IUPnPInteraction.SupportsClearingPairedDeviceList() { return false; }

        /// <summary>
        /// SupportsClearingPairedDeviceList already answers false, so this false is the expected
        /// outcome rather than a failed attempt.
        /// </summary>
        bool IUPnPInteraction.ClearPairedDeviceList() { return false; }

        bool IUPnPInteraction.SetFriendlyName(string newName) { return false; }

        bool IUPnPInteraction.ConnectToWirelessNetwork(NetworkModel network) { return false; }
    }
}
