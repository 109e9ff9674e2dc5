/*
 * Drives the forgot-password form. Each change to EmailAddress or ExistingEmail re-runs IsValid,
 * which enables submit only for a well-formed address that differs from the known existing one.
 * When the two match, BadEmailBackgroundVisibility becomes Visible to flag the clash.
 */
using System;

namespace EvviLio.Classes.ViewModel
{
    internal class vmRegisterDevice_ForgotPassword : vmBase
    {
        #region Private Members

        private string _emailAddress;
        private string _existingEmail;
        private bool _submitIsEnabled;
        private bool _showLoader;

        #endregion

        #region Constructor

        public vmRegisterDevice_ForgotPassword()
        {
            ShowLoader = false;
        }

        #endregion

        #region public properties

        public string EmailAddress
        {
            get { return _emailAddress; }

            set
            {
                _emailAddress = value;
                // Validation runs before these notifications, so SubmitIsEnabled is already
                // current when bindings re-read the address.
                IsValid();
                NotifyPropertyChanged("EmailAddress");
                NotifyPropertyChanged("BadEmailBackgroundVisibility");
            }
        }

        public string ExistingEmail
        {
            get { return _existingEmail; }
            set
            {
                _existingEmail = value;
                // Re-checking here matters because setting ExistingEmail alone can turn the
                // current address into a clash and disable submit.
                IsValid();
                NotifyPropertyChanged("ExistingEmail");
                NotifyPropertyChanged("BadEmailBackgroundVisibility");
            }
        }

        public bool SubmitIsEnabled
        {
            get { return _submitIsEnabled; }

            set
            {
                _submitIsEnabled = value;
                NotifyPropertyChanged("SubmitIsEnabled");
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

        public bool IsExistingUser
        {
            get
            {
                // An exact, case-sensitive match; a null or empty ExistingEmail never counts as a
                // clash.
                if (!String.IsNullOrEmpty(ExistingEmail) && ExistingEmail == EmailAddress)
                    return true;
                return false;
            }
        }

        public System.Windows.Visibility BadEmailBackgroundVisibility
        {
            get
            {
                return (IsExistingUser ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden);
            }
        }
        #endregion

        #region Validation Methods

        private void IsValid()
        {
            // Verify the email address
            SubmitIsEnabled = EmailIsValid(EmailAddress);

            if (IsExistingUser)
            {
                SubmitIsEnabled = false;
            }
        }

        private static bool EmailIsValid(string email)
        {
            bool isValid = true;

            // The blank check comes first, so null returns false and never reaches Trim.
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
