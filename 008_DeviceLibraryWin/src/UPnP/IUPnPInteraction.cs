using System.Collections.Generic;
using System.Net.NetworkInformation;
using DeviceLibrary.Core.DeviceInterfaces;
using DeviceLibrary.Core.Models;

namespace DeviceLibrary.Win.UPnP
{
    /// <summary>
    /// Allows the callee to interact via commands with a device over UPnP
    /// </summary>
    public interface IUPnPInteraction
    {
        #region Getters

        /// <summary>
        /// Retrieve the device friendly name
        /// </summary>
        /// <returns></returns>
        string GetFriendlyName();

        /// <summary>
        /// Retrieve the device firmware version
        /// </summary>
        /// <returns></returns>
        string GetFirmwareVersion();

        /// <summary>
        /// Retrieve the device UUID
        /// </summary>
        /// <returns></returns>
        string GetUuid();

        /// <summary>
        /// Retrieve the device MAC address
        /// </summary>
        /// <returns></returns>
        string GetMacAddress();

        /// <summary>
        /// Retrieve the device serial number
        /// </summary>
        /// <returns></returns>
        string GetSerial();

        /// <summary>
        /// Retrieve the SSID that the device is currently associated with
        /// </summary>
        /// <returns></returns>
        string GetCurrentSsid();

        /// <summary>
        /// Retrieves the WLAN RSSI of the device
        /// </summary>
        /// <returns></returns>
        string GetWlanRssi();

        /// <summary>
        /// Retrieve the device IP Address
        /// </summary>
        /// <returns></returns>
        string GetIpAddress();

        /// <summary>
        /// Retrieve the subnet mask of the device
        /// </summary>
        /// <returns></returns>
        string GetSubnet();

        /// <summary>
        /// Retrieve the gateway address of the device
        /// </summary>
        /// <returns></returns>
        string GetGateway();

        /// <summary>
        /// Retrieve the primary DNS address of the device (if one exists)
        /// </summary>
        /// <returns></returns>
        string GetPrimaryDns();

        /// <summary>
        /// Retrieve the secondary DNS address of the device (if one exists)
        /// </summary>
        /// <returns></returns>
        string GetSecondaryDns();

        /// <summary>
        /// Returns a flag denoting whether or not the device is using DHCP
        /// </summary>
        /// <returns></returns>
        bool GetIsUsingDhcp();

        /// <summary>
        /// Returns the WLAN Authentication type of the device
        /// </summary>
        /// <returns></returns>
        WlanAuthorizationType GetAuthType();

        /// <summary>
        /// Returns the WLAN Encryption type of the device
        /// </summary>
        /// <returns></returns>
        WlanEncryptionType GetEncryptionType();

        /// <summary>
        /// Returns the NetConnected type for the device
        /// </summary>
        /// <returns></returns>
        NetworkConnectionType GetConnectionType();

        /// <summary>
        /// Retrieves the WLAN Networks this device has scanned
        /// </summary>
        /// <returns></returns>
        IList<NetworkModel> GetWirelessNetworks();

        /// <summary>
        /// Retrieves the list of devices that this device is paired to
        /// </summary>
        /// <returns></returns>
        IList<string> GetPairedDeviceList();

        #endregion

        #region Setters

        /// <summary>
        /// Returns whether or not the connected to device allows for the clearing of its paired device list
        /// </summary>
        /// <returns></returns>
        bool SupportsClearingPairedDeviceList();

        /// <summary>
        /// Clears the device's paired device list
        /// </summary>
        /// <remarks>
        /// At time, this is the only method "supported" at clearing the paired device list.
        /// </remarks>
        bool ClearPairedDeviceList();

        /// <summary>
        /// Sets the friendly name of the device
        /// </summary>
        /// <param name="newName"></param>
        /// <returns></returns>
        bool SetFriendlyName(string newName);

        /// <summary>
        /// Tells the device to connect to a WLAN
        /// </summary>
        /// <param name="network"></param>
        /// <returns></returns>
        bool ConnectToWirelessNetwork(NetworkModel network);

        #endregion
    }
}
