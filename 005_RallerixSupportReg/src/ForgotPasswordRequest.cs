/*
 * Request and response shapes for a forgotten-password call; the response holds only a result
 * code.
 */
namespace Rallerix.SupportReg
{
    public class ForgotPasswordRequest
    {
        public string Email
        {
            get;
            set;
        }

        public string Locale
        {
            get;
            set;
        }
    }

    public class ForgotPasswordResponse : ResponseBase
    {
    }
}
