using System;
using System.Linq;
using EvviLio.Resources;
using System.Text;

namespace EvviLio.Classes.ViewModel
{
    /// <summary>
    /// Holds the device name being edited and filters it against a character set derived from
    /// printable ASCII minus UPnP-excluded characters.
    /// </summary>
    public class vmAddDeviceSetup_DeviceName : vmBase
    {
        // ASCII 0 - 126
        private const int Min = 0;
        /// <summary>
        /// Loop bound is exclusive, so codes 0 to 126 are included and 127 is not.
        /// </summary>
        private const int Max = 127;

        // Characters excluded by UPnP for speaker name.
        // http://upnp.org/specs/basic/UPnP-device-Basic-v1-Device.pdf
        private const string ExcludedCharSet = "#%+<>.\\\"";

        private readonly char[] _supportedCharSet;

        private string _name;
        private bool _showInvalidDeviceName;
        private bool _allowAnyCharacter;
        private int _maxLength = 30;

        public vmAddDeviceSetup_DeviceName()
        {
            // The field is always null here because it is readonly and set only in this
            // constructor; the set is built for every instance.
            if (_supportedCharSet == null)
            {
                string allowedCharacters = string.Empty;

                // Example: the 127 codes 0..126 minus the 8 excluded characters leave 119 allowed
                // characters.
                for (int i = Min; i < Max; i++)
                {
                    char c = (char)i;

                    if (ExcludedCharSet.IndexOf(c) == -1)
                    {
                        allowedCharacters += c;
                    }
                }

                _supportedCharSet = allowedCharacters.ToCharArray();
            }
        }

        // Name
        public string Name
        {
            get { return _name; }
            // Until AllowAnyCharacter is set, _maxLength is 30, matching its default of false.
            set
            {
                // Prevent more characters from being added if we're over the length limit
                if (System.Text.Encoding.UTF8.GetByteCount(value) > _maxLength)
                {
                    // An over-long value is ignored completely and the previous name stays.
                    return;
                }

                // Invalid input shows an error box and is then stored with the disallowed
                // characters removed rather than being rejected.
                if (!IsValid(value))
                {
                    var badChars = value.ToList();
                    badChars.RemoveAll((c) => !AllowedForDeviceName(c));
                    value = new string(badChars.ToArray());
                }

                _name = value;
                NotifyPropertyChanged("Name");
            }
        }
        // ShowInvalidDeviceName
        public bool ShowInvalidDeviceName
        {
            get { return _showInvalidDeviceName; }
            set
            {
                _showInvalidDeviceName = value;
                NotifyPropertyChanged("ShowInvalidDeviceName");
            }
        }

        /// <summary>
        /// Determine whether the device name can contain any character. If set to false,
        /// only characters in the supported character set can be used.
        /// </summary>
        public bool AllowAnyCharacter
        {
            get { return _allowAnyCharacter; }
            set
            {
                _allowAnyCharacter = value;
                // Allowing any character also raises the byte limit from 30 to 50.
                _maxLength = value ? 50 : 30;
            }
        }

        /// <summary>
        /// Shows the error box as a side effect whenever the text contains disallowed characters.
        /// </summary>
        private bool IsValid(string text)
        {
            var valid = true;
            string invalidChars;

            if (!IsValidText(text, out invalidChars))
            {
                App.Instance.BWSetup.LoadErrorMessageBox(MainResource.SET_027_01, string.Format(MainResource.SET_027_02, invalidChars), MainResource.CTA_012);
                valid = false;
            }

            return valid;
        }

        /// <summary>
        /// Null, empty or whitespace-only input counts as valid here and leaves invalidChars empty.
        /// </summary>
        private bool IsValidText(string inputText, out string invalidChars)
        {
            var isValidText = true;
            invalidChars = "";

            if (!string.IsNullOrWhiteSpace(inputText))
            {
                // Get the list of illegal characters (if any) to show in message box
                char[] nameChars = inputText.ToCharArray();
                // Collects every disallowed character in input order, repeats included, for the
                // message.
                invalidChars = nameChars
                    .Where((c) => !AllowedForDeviceName(c))
                    .Aggregate(invalidChars, (current, c) => current + c.ToString());

                if (!string.IsNullOrEmpty(invalidChars))
                {
                    isValidText = false;
                }
            }

            return isValidText;
        }

        /// <summary>
        /// Checks whether the text is valid
        /// </summary>
        /// <param name="inputText">text to test</param>
        /// <returns>whether is is valid</returns>
        public bool IsValidText(string inputText)
        {
            if (string.IsNullOrWhiteSpace(inputText))
            {
                return false;
            }

            var isValidText = true;

            char[] nameChars = inputText.ToCharArray();
            if (nameChars.Any((c) => !AllowedForDeviceName(c)))
            {
                isValidText = false;
            }

            return isValidText;
        }

        /// <summary>
        /// With AllowAnyCharacter on, every character passes, non-ASCII ones included.
        /// </summary>
        private bool AllowedForDeviceName(char charToCheck)
        {
            if (AllowAnyCharacter)
            {
                return true;
            }

            return Array.IndexOf(_supportedCharSet, charToCheck) >= 0;
        }
    }
}
