/*
 * Receives the three callbacks of a UPnP device search and raises the matching event for each,
 * passing on the device, the removed device's UDN or the search id; a callback with no subscribers
 * is ignored.
 */
using RenviNix.Interfaces;
using Interop.UPNPlib;
using System.Linq;

namespace RenviNix.Utils
{
    class UPnPDeviceFinderCallback : IUPnPDeviceFinderCallback
    {
        public event deviceAddedDelegate OnDeviceAdded;
        public event deviceRemovedDelegate OnDeviceRemoved;
        public event initialSearchCompletedelegate OnInitialSearchComplete;

        /// <summary>
        /// Internal handling of device added notification from SSDP discovery, forwards to any subscribers.
        /// </summary>
        /// <param name="lFindData"></param>
        /// <param name="pDevice"></param>
        public void DeviceAdded(int lFindData, UPnPDevice pDevice)
        {
            if (null != OnDeviceAdded)
                OnDeviceAdded(pDevice);
        }

        public void DeviceRemoved(int lFindData, string bstrUDN)
        {
            if (null != OnDeviceRemoved)
                OnDeviceRemoved(bstrUDN);
        }

        public void SearchComplete(int lFindData)
        {
            // Only this event receives lFindData, so subscribers can tell which search finished.
            if (null != OnInitialSearchComplete)
                OnInitialSearchComplete(lFindData);
        }
    }
}
