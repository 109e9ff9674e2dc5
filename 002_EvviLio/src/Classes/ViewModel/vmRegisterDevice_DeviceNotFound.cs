/*
 * Validates a serial number typed by the user, which may have a prefix before a dash. Each edit
 * first goes through IsStringValid, and a rejected edit is dropped. CheckSerialNumber then takes
 * the text after the first dash as PassedSerialNumber and widens MaxTextLength to fit the prefix.
 * Submit is enabled only when that remaining part is exactly seven digits.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using EvviLio.Resources;

namespace EvviLio.Classes.ViewModel
{
    public class vmRegisterDevice_DeviceNotFound : vmBase
    {
        int _maxTextLength;
        bool _submitIsEnabled;
        bool _showLoader;

        public string SerialNumber
        {
            
            get { return _serialNumber; }
            set
            {
                // A rejected edit keeps the previous value and raises no notification. A null
                // value would throw inside IsStringValid.
                if (!IsStringValid(value))
                    return;
                _serialNumber = value;
                CheckSerialNumber();
                NotifyPropertyChanged("SerialNumber");
            }
        }

        public int MaxTextLength
        {
            get { return _maxTextLength; }
            set { _maxTextLength = value; }
        }

        public string PassedSerialNumber
        {
            get { return _passedSerialNumber; }
            set { _passedSerialNumber = value; }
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

        string _serialNumber = "";
        string _passedSerialNumber = "";
        /// <summary>
        /// Submitting needs exactly seven digits, while the other pattern accepts zero to seven
        /// digits, so partly typed input can still be edited.
        /// </summary>
        readonly Regex _submitSerialRegex = new Regex("^[0-9]{7}$");
        readonly Regex _validSerialRegex = new Regex("^[0-9]{0,7}$");
        
        void CheckSerialNumber()
        {
            if (SerialNumber.Contains('-'))
            {
                // Allows the prefix, the dash and seven digits. For example, "AB-1234567" has its
                // dash at index 2, so the limit is 10 and the passed part is "1234567", which
                // enables Submit.
                MaxTextLength = SerialNumber.IndexOf('-') + 8;
                PassedSerialNumber = SerialNumber.Substring(SerialNumber.IndexOf('-') + 1);
            }
            else
            {
                // With no dash the whole text is the serial number. Such input is never rejected
                // while typing, so "abc" is stored but leaves Submit disabled.
                MaxTextLength = 7;
                PassedSerialNumber = SerialNumber;
            }
            NotifyPropertyChanged("MaxTextLength");
            IsValid();
        }

        void IsValid()
        {
            SubmitIsEnabled = _submitSerialRegex.IsMatch(PassedSerialNumber);
        }

        /// <summary>
        /// Determines whether the string being input is valid or not.
        /// </summary>
        /// <returns><c>true</c> if valid; otherwise, <c>false</c>.</returns>
        /// <param name="newSerialNumber">New serial number.</param>
        bool IsStringValid(string newSerialNumber)
        {
            if (newSerialNumber.Contains('-'))
            {
                string newSerialNumberSubString = newSerialNumber.Substring(newSerialNumber.IndexOf('-') + 1);
                string newSerialNumberFirstLetters = newSerialNumber.Substring(0, newSerialNumber.IndexOf('-'));
                //the first part must be shorter than the length of the serial number (7).
                if (newSerialNumberFirstLetters.Length >= 7)
                    return false;
                // After the dash only digits are allowed, up to seven: "AB-12a" and "AB-12345678"
                // are both rejected.
                if (!_validSerialRegex.IsMatch(newSerialNumberSubString))
                    return false;
                
            }
            return true;
        }
    }
}
