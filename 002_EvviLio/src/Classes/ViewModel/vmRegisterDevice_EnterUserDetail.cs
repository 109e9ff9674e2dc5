/*
 * Backs a registration form. Name, surname, country, email and a password-entered flag feed a
 * single IsValid flag, which CheckValid recomputes after most edits. The constructor fills a
 * sorted, de-duplicated list of country names from all specific cultures and then selects the
 * current region; each country change maps the chosen name back to a two-letter ISO region code.
 * Email input has a length cap that depends on where an '@' appears, and an email equal to a known
 * existing address blocks validity and shows a warning background. The public EmailIsValid and
 * PasswordIsValid checks leave the view model's state untouched.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace EvviLio.Classes.ViewModel
{
    public class vmRegisterDevice_EnterUserDetail : vmBase
    {
        #region Private Members
        /// <summary>
        /// Cap while no '@' has been typed, or while the '@' lies beyond this index; once an '@'
        /// appears at or before it, the cap rises to FinalEmailLength.
        /// </summary>
        private const int InitialEmailLength = 65;
        private const int FinalEmailLength = 128;

        private string _email;
        private int _emailLength;
        private string _existingEmail;
        private bool _showInvalidEmail;
        private bool _showInvalidPassword;
        private string _name;
        private string _surname;
        private string _country;
        private string _regionIso;
        private bool _optIn;
        private CultureInfo[] _cultures;
        private List<string> _cultureList = new List<string>();


        private bool _isValid;
        private bool _showLoaderIcon;
        private bool _passwordEntered;
        #endregion

        #region Constructor
        public vmRegisterDevice_EnterUserDetail()
        {
            ShowLoaderIcon = false;
            this.OptIn = false;
            // Must run before Country is set, because the Country setter calls GetRegion, which
            // walks the _cultures array filled here.
            GetCountryList();
            this.Country = RegionInfo.CurrentRegion.DisplayName;
            this.EmailLength = InitialEmailLength;
        }
        #endregion

        #region Properties
        public string Email
        {
            get
            {
                return _email;
            }

            set
            {
                int atLoc = value.IndexOf('@');
                EmailLength = atLoc == -1 || atLoc > InitialEmailLength ? InitialEmailLength : FinalEmailLength;
                // On rejection _email keeps its previous value, but the Email notification below
                // still fires, so bindings re-read the stored value.
                if (value.Length >= EmailLength && EmailLength != FinalEmailLength)
                {
                    this.ShowInvalidEmail = true;
                }
                else
                {
                    // Clearing the flag before CheckValid lets the existing-user check raise it
                    // again when that case applies.
                    ShowInvalidEmail = false;
                    _email = value;
                }
                NotifyPropertyChanged("Email");
                NotifyPropertyChanged("BadEmailBackgroundVisibility");
                CheckValid();
            }
        }

        public int EmailLength
        {
            get { return _emailLength; }
            set
            {
                _emailLength = value;
                NotifyPropertyChanged("EmailLength");
            }
        }

        public string ExistingEmail
        {
            get { return _existingEmail; }
            set 
            { 
                _existingEmail = value;
                NotifyPropertyChanged("ExistingEmail");
                NotifyPropertyChanged("BadEmailBackgroundVisibility");
                CheckValid();
            }
        }

        public bool ShowInvalidEmail
        {
            get { return _showInvalidEmail; }
            set 
            { 
                _showInvalidEmail = value;
                NotifyPropertyChanged("ShowInvalidEmail");
            }
        }

        public bool ShowInvalidPassword
        {
            get { return _showInvalidPassword; }
            set 
            { 
                _showInvalidPassword = value;
                NotifyPropertyChanged("ShowInvalidPassword");
            }
        }

        public string Name
        {
            get
            {
                return _name;
            }

            set
            {
                _name = value;
                NotifyPropertyChanged("Name");
                CheckValid();
            }
        }
        
        public string Surname
        {
            get
            {
                return _surname;
            }

            set
            {
                _surname = value;
                NotifyPropertyChanged("Surname");
                CheckValid();
            }
        }

        public bool OptIn
        {
            get
            {
                return _optIn;
            }

            set
            {
                _optIn = value;
                NotifyPropertyChanged("OptIn");
            }
        }

        public string Country
        {
            get
            {
                return _country;
            }

            set
            {
                _country = value;
                this.NotifyPropertyChanged("Country");
                CheckValid();
                GetRegion();
            }
        }

        public string RegionIso
        {
            get { return _regionIso; }
            // No change notification; only GetRegion writes it.
            set { _regionIso = value; }
        }

        public List<string> CultureList
        {
            get { return _cultureList; }
        }

        public bool IsValid
        {
            get { return _isValid; }
            set 
            {
                this._isValid = value;
                NotifyPropertyChanged("IsValid"); 
            }
        }

        public bool ShowLoaderIcon
        {
            get { return _showLoaderIcon; }
            set 
            { 
                _showLoaderIcon = value;
                NotifyPropertyChanged("ShowLoaderIcon");
            }
        }

        public bool PasswordEntered
        {
            get { return _passwordEntered; }
            set 
            { 
                _passwordEntered = value;
                // Raises no change notification of its own; it only triggers CheckValid, so
                // IsValid follows the password input.
                CheckValid();
            }
        }
        #endregion

        /// <summary>
        /// Starts from true and only lowers it, so every condition is checked on each call; the
        /// existing-user case also raises ShowInvalidEmail, which the Email setter clears on its
        /// next accepted value.
        /// </summary>
        private void CheckValid()
        {
            IsValid = true;

            if(IsExistingUser)
            {
                IsValid = false;
                ShowInvalidEmail = true;
            }

            // All four text fields must be non-blank and a password must be entered; right after
            // construction Email is still null, so IsValid is false.
            if(String.IsNullOrWhiteSpace(this.Email) || String.IsNullOrWhiteSpace(Name) || String.IsNullOrWhiteSpace(this.Surname) || String.IsNullOrWhiteSpace(Country) || !PasswordEntered )
            {
                IsValid = false;
            }
        }

        public bool IsExistingUser
        {
            get
            {
                return (!String.IsNullOrEmpty(ExistingEmail) && ExistingEmail == Email) ? true : false;
            }
        }

        public Visibility BadEmailBackgroundVisibility
        {
            get
            {
                // Hidden rather than Collapsed, so the warning background keeps its layout space
                // when it is not shown.
                return (IsExistingUser ? Visibility.Visible : Visibility.Hidden);
            }
        }

        #region Country, and CultureList, and Regioins
        private void GetCountryList()
        {            
            // Many specific cultures share one region, so the same country name comes up several
            // times and is de-duplicated below.
            this._cultures = CultureInfo.GetCultures(CultureTypes.SpecificCultures);

            foreach (var culture in _cultures)
            {
                RegionInfo region = new RegionInfo(culture.Name);
                
                if (region.DisplayName.Contains('('))
                {
                    int start = region.DisplayName.IndexOf('(');
                    // Strips the ' (qualifier)' suffix along with its leading space: for 'Foo
                    // (Bar)', start is 4 and ')' is at 8, so Remove(3, 6) leaves 'Foo'.
                    String newString = region.DisplayName.Remove(start - 1, region.DisplayName.IndexOf(')') - start + 2);
                    if (!CultureList.Contains(newString))
                    {
                        CultureList.Add(newString);
                    }
                }
                else if (!CultureList.Contains(region.DisplayName))
                {
                    CultureList.Add(region.DisplayName);
                }
            }

            CultureList.Sort();

            // CultureList is a plain List, so this notification is what makes bindings re-read the
            // filled and sorted list.
            NotifyPropertyChanged("CultureList");
        }

        private void GetRegion()
        {            
            // Creates a RegionInfo for each culture on every call and stops at the first match; if
            // no name matches, RegionIso keeps its previous value.
            foreach (var regions in _cultures.Select(culture => new RegionInfo(culture.Name)))
            {
                if (regions.DisplayName == Country)
                {
                    RegionIso = regions.TwoLetterISORegionName;
                    return;
                }
                else if (regions.DisplayName.Contains('('))
                {
                    // Mirrors the suffix stripping in GetCountryList, so 'Foo' still maps to the
                    // region whose name is 'Foo (Bar)'; Substring(0, 3) drops the space before
                    // '('.
                    String newString = regions.DisplayName.Substring(0, regions.DisplayName.IndexOf('(') - 1);
                    if (Country == newString)
                    {
                        RegionIso = regions.TwoLetterISORegionName;
                        return;
                    }
                }
            }
        }
        #endregion

        #region Validation
        public bool EmailIsValid(string email)
        {
            const string rxPattern = @"^(?i)[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?$";

            // Ensures that there are no leading and no trailing spaces 
            email = email.Trim();

            // Ensures that the email address has one at and at least one dot after the @ symbol, and starts with at least one of the letters in this set a-z A-Z 0-9
            if (System.Text.RegularExpressions.Regex.IsMatch(email, rxPattern))
            {
                // Valid email address format
                return true;
            }
            else
            {
                // Invalid email address format
                return false;
            }
        }

        public bool PasswordIsValid(string password)
        {
            bool isValid = false;

            // Length must be 8 to 64 inclusive, with at least one upper-case letter, one
            // lower-case letter and one digit as judged by Char, which also counts non-ASCII
            // letters: 'Password1' passes, 'password1' fails.
            if (password.Length >= 8 && password.Length <= 64)
            {
                isValid = true;

                if (password.Any(Char.IsUpper) == false)
                {
                    //password must have atleast one capital letter
                    isValid = false;
                }

                if (password.Any(Char.IsLower) == false)
                {
                    //password must have atleast one small letter
                    isValid = false;
                }

                if (password.Any(Char.IsDigit) == false)
                {
                    //password must have atleast one number
                    isValid = false;
                }
            }
            else
            {
                isValid = false;
            }

            return isValid;
        }
        #endregion
    }
}
