/*
 * Pairs an action string with a forgotten-password response body.
 */
namespace Rallerix.SupportReg.Json
{
    public class ForgotPasswordResponseMessage
    {
        public string action;
        public ForgotPasswordResponse response;
    }
}
