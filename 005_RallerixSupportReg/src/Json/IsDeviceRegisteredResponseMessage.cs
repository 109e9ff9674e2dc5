/*
 * Pairs an action string with a device-lookup response body.
 */
namespace Rallerix.SupportReg.Json
{
    public class IsDeviceRegisteredResponseMessage
    {
        public string action;
        public IsDeviceRegisteredResponse response;
    }
}
