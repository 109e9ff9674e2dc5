/*
 * Managed delegates whose parameters mirror the three finder callback methods.
 */
using Interop.UPNPlib;

namespace RenviNix.Utils
{
    delegate void deviceAddedDelegate(UPnPDevice pDevice);
    delegate void deviceRemovedDelegate(string UDN);
    delegate void initialSearchCompletedelegate(int lFindData);
}
