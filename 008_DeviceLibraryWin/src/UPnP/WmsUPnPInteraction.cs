using DeviceLibrary.Core.DeviceInterfaces;
using DeviceLibrary.Core.Models;
using DeviceLibrary.Win.Tools;
using Interop.UPNPlib;

namespace DeviceLibrary.Win.UPnP
{
    partial class WmsUPnPInteraction : IUPnPInteraction
    {
        /// <summary>
        /// Wms UPnP Interaction Ctor
        /// </summary>
        /// <param name="device"></param>
        /// <param name="clientFactory"></param>
        public WmsUPnPInteraction(IUPnPDevice device, IHttpClientFactory clientFactory)
        {
        }
    }
}
