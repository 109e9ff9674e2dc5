/*
 * Pairs an action string with a customer-registration response body.
 */
namespace Rallerix.SupportReg.Json
{
    public class RegisterCustomerResponseMessage
    {
        public string action;
        public RegisterCustomerResponse response;
    }
}
