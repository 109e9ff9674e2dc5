/*
 * Request sent to create a customer account, plus the response that returns the new user id.
 */
namespace Rallerix.SupportReg
{
    public class RegisterCustomerRequest
    {
        /// <summary>
        /// Customer email address.
        /// </summary>
        public string Email
        {
            get;
            set;
        }

        /// <summary>
        /// Customer password
        /// </summary>
        public string Password
        {
            get;
            set;
        }

        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// Customer surname
        /// </summary>
        public string Surname
        {
            get;
            set;
        }

        /// <summary>
        /// Customer country
        /// </summary>
        public string Country
        {
            get;
            set;
        }

        /// <summary>
        /// Filled with the current UI culture name as it is, hyphen included, unlike the
        /// forgot-password request.
        /// </summary>
        public string Locale
        {
            get;
            set;
        }

        public bool Marketing
        {
            get;
            set;
        }

        /// <summary>
        /// Email, password, name and surname must each contain a non-whitespace character, but
        /// country is only checked for null, so an empty country passes. Country "" with the other
        /// fields filled gives true, while Name "  " gives false.
        /// </summary>
        public bool IsValid
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Email)) { return false; }
                if (string.IsNullOrWhiteSpace(Password)) { return false; }
                if (string.IsNullOrWhiteSpace(Name)) { return false; }
                if (string.IsNullOrWhiteSpace(Surname)) { return false; }
                if (Country == null) { return false; }
                return true;
            }
        }
    }

    public class RegisterCustomerResponse : ResponseBase
    {
        public string UserID
        {
            get;
            set;
        }
    }
}
