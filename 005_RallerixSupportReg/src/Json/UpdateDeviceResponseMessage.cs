/*
 * Pairs an action string with a device-update response body.
 */
namespace Rallerix.SupportReg.Json
{
    public class UpdateDeviceResponseMessage
    {
        public string action;
        public UpdateDeviceResponse response;
    }
}
