/*
 * Pairs an action string with a device-registration response body.
 */
namespace Rallerix.SupportReg.Json
{
    public class RegisterDeviceResponseMessage
    {
        public string action;
        public RegisterDeviceResponse response;
    }
}
