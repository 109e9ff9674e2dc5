/*
 * Holds login form state: an email address and a password-entered flag. Both setters recompute
 * LoginIsEnabled, which is true only for a well-formed address with a password entered. Two
 * background flags let the view highlight bad input; editing the email clears its flag, and
 * nothing in this class sets the password flag.
 */
using System;

namespace EvviLio.Classes.ViewModel
{
    internal class vmRegisterDevice_Login:vmBase
    {
        #region Private Members
        private string _emailAddress;
        private bool _emailBackgroundVisibility;

        private bool _passwordEntered;
        private bool _passwordBackgroundVisibility;

        private bool _loginIsEnabled;

        private bool _showLoader;

        #endregion

        #region public properties

        public string EmailAddress
        {
            get { return _emailAddress; }
            set
            {
                _emailAddress = value;
                IsValid();
                // Cleared on every edit, so any highlight set elsewhere disappears as soon as the
                // address changes.
                EmailBackgroundVisibility = false;
                NotifyPropertyChanged("EmailAddress");
            }
        }

        public bool EmailBackgroundVisibility
        {
            get { return _emailBackgroundVisibility; }
            set
            {
                _emailBackgroundVisibility = value;
                NotifyPropertyChanged("EmailBackgroundVisibility");
            }
        }

        public bool PasswordEntered
        {
            get { return _passwordEntered; }
            set
            {
                _passwordEntered = value;
                // Only whether a password exists is tracked here, never its text; the flag feeds
                // straight into IsValid.
                IsValid();
                NotifyPropertyChanged("PasswordEntered");
            }
        }

        public bool PasswordBackgroundVisibility
        {
            get { return _passwordBackgroundVisibility; }
            set
            {
                _passwordBackgroundVisibility = value;
                NotifyPropertyChanged("PasswordBackgroundVisibility");
            }
        }

        public bool LoginIsEnabled
        {
            get { return _loginIsEnabled; }

            set
            {
                _loginIsEnabled = value;
                NotifyPropertyChanged("LoginIsEnabled");
            }
        }

       public bool ShowLoader
        {
            get { return _showLoader; }
            set
            {
                _showLoader = value;
                NotifyPropertyChanged("ShowLoader");
            }
        }

        #endregion

        #region Validation Methods

        /// <summary>
        /// Starts from the format check and only lowers the result: a valid address with
        /// PasswordEntered false leaves login disabled.
        /// </summary>
        private void IsValid()
        {
            // Verify the email address
            LoginIsEnabled = EmailIsValid(EmailAddress);

            if (String.IsNullOrWhiteSpace(EmailAddress))
            {
                LoginIsEnabled = false;
            }

            if (!PasswordEntered)
            {
                LoginIsEnabled = false;
            }
        }

        /// <summary>
        /// Public and static, so it can check an address without an instance; null or blank input
        /// returns false before Trim is reached.
        /// </summary>
        public static bool EmailIsValid(string email)
        {
            bool isValid = true;

            if (String.IsNullOrWhiteSpace(email)) 
                return false;
            const string rxPattern = @"^(?i)[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?$";

            // Ensures that there are no leading and no trailing spaces 
            email = email.Trim();

            // Ensures that the email address has one at and at least one dot after the @ symbol, and starts with at least one of the letters in this set a-z A-Z 0-9
            if (System.Text.RegularExpressions.Regex.IsMatch(email, rxPattern))
            {
                // Valid email address format
            }
            else
            {
                // Invalid email address format
                isValid = false;
            }

            return isValid;
        }

        #endregion
    }
}
