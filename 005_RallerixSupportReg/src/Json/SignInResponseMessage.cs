/*
 * Pairs an action string with a sign-in response body.
 */
namespace Rallerix.SupportReg.Json
{
    public class SignInResponseMessage
    {
        public string action;
        public SignInResponse response;
    }
}
