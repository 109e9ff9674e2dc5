/*
 * Backs the network-details step of device setup. It keeps a sorted, observable list of found
 * networks, shown to the view through a CollectionViewSource, and a separate plain list of
 * networks the user added by hand. The Name and Password setters clean their input before storing
 * it. Each runs a validity check that, on failure, shows an error box listing the rejected
 * characters and then strips those characters from the value. AddToNetworks places each network at
 * the index FindInsertPoint picks, and RemoveSameNetwork drops a matching entry from the found
 * list and, for hand-added networks, from the manual list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows.Data;
using EvviLio.Classes.Model;
using EvviLio.ClassExtentions;
using EvviLio.Common;

using System.Collections.ObjectModel;
using EvviLio.Resources;

namespace EvviLio.Classes.ViewModel
{
    /// <summary>
    /// Inherits NotifyPropertyChanged from vmBase. Only PasswordOpacity, Name and Password raise
    /// change notifications, so the found-networks list relies on the ObservableCollection's own
    /// collection events.
    /// </summary>
    class vmAddDeviceSetup_NetworkDetails : vmBase
    {
        #region Local members

        private ObservableCollection<NetworkDetailsModel> _currentFoundNetworks;
        private double _passwordOpacity;
        /// <summary>
        /// Windows-1252 code page, used by IsSsidAnsi to test which SSID characters survive a
        /// single-byte encoding.
        /// </summary>
        private readonly Encoding _ansi = Encoding.GetEncoding(1252);
        private readonly Encoding _unicode = Encoding.Unicode;
        private string _name;
        private string _password;

        #endregion

        public vmAddDeviceSetup_NetworkDetails()
        {

            ManuallyAddedNetworks = new List<NetworkDetailsModel>();

            // The collection must exist before the CollectionViewSource is built, because Source
            // captures this instance; the private setter is used only here, so the view keeps
            // tracking the same collection.
            CurrentFoundNetworks = new ObservableCollection<NetworkDetailsModel>();
            NetworksView = new CollectionViewSource() { Source = CurrentFoundNetworks };
        }

        private CollectionViewSource NetworksView { get; set; }

        /// <summary>
        /// Plain List, so adding or removing here raises no notifications. AddOtherNetwork and
        /// RemoveSameNetwork keep it alongside the found-networks list.
        /// </summary>
        public List<NetworkDetailsModel> ManuallyAddedNetworks { get; private set; }

        public ObservableCollection<NetworkDetailsModel> CurrentFoundNetworks
        {
            get { return _currentFoundNetworks; }
            private set { _currentFoundNetworks = value; }
        }

        public double PasswordOpacity
        {
            get { return _passwordOpacity; }
            set
            {
                _passwordOpacity = value;
                NotifyPropertyChanged("PasswordOpacity");
            }
        }

        public string Name
        {
            get { return _name; }
            set
            {
                string invalidChars;

                // The error box is raised inside the check, before the stripped value is stored.
                // string.Replace drops every occurrence of a character, so a character listed
                // twice in invalidChars is harmless. For example, if invalidChars is "✓", then
                // "Home✓Net" is stored as "HomeNet".
                if (!IsSsidValid(value, out invalidChars))
                {
                    foreach (char c in invalidChars)
                    {
                        value = value.Replace(c.ToString(), "");
                    }
                }

                _name = value;
                NotifyPropertyChanged("Name");
            }
        }

        public string Password
        {
            get { return _password; }
            set
            {
                string invalidChars;

                // Same stripping as Name, using the password character range. For example, "ab\tc"
                // has a tab below ' ', so invalidChars is "\t" and "abc" is stored. A null or
                // whitespace-only value passes through unchanged.
                if (!IsPasswordValid(value, out invalidChars))
                {
                    foreach (char c in invalidChars)
                    {
                        value = value.Replace(c.ToString(), "");
                    }
                }

                _password = value;
                NotifyPropertyChanged("Password");
            }
        }

        /// <summary>
        /// Adds the user-facing side effect to IsSsidAnsi: any assignment to Name that contains bad
        /// characters shows the error box, whether it comes from the view or from code.
        /// </summary>
        private bool IsSsidValid(String text, out String invalidChars)
        {
            Boolean result = true;

            if (!IsSsidAnsi(text, out invalidChars))
            {
                App.Instance.BWSetup.LoadErrorMessageBox(MainResource.SET_027_01, String.Format(MainResource.SET_032_01, invalidChars), MainResource.CTA_012, "", "");
                result = false;
            }

            return result;
        }

        private bool IsSsidAnsi(String inputText, out String invalidChars)
        {
            Boolean isValid = true;
            invalidChars = "";

            // Both byte arrays pass through BitConverter.ToString, which gives hex text such as
            // "48-00-69-00" for "Hi", and then through Helper.StringToByteArray. They are then
            // decoded, one as UTF-16 and one as code page 1252. A null inputText makes GetBytes
            // throw ArgumentNullException.
            Byte[] unicodeBytes = Helper.StringToByteArray(BitConverter.ToString(_unicode.GetBytes(inputText)));
            Byte[] ansiBytes = Helper.StringToByteArray(BitConverter.ToString(_ansi.GetBytes(inputText)));

            string inputUnicodeText = _unicode.GetString(unicodeBytes);
            string inputAnsiText = _ansi.GetString(ansiBytes);

            // Characters are collected only when the two decoded strings differ. The test is
            // membership, not position: a UTF-16 character counts as invalid only if it appears
            // nowhere in the 1252 text. Each occurrence is appended, so invalidChars can hold
            // duplicates.
            if (inputAnsiText != inputUnicodeText)
            {
                foreach (char unicodeChar in inputUnicodeText)
                {
                    if (!inputAnsiText.Contains(unicodeChar))
                    {
                        invalidChars += unicodeChar.ToString();
                    }
                }

                if (!String.IsNullOrEmpty(invalidChars))
                {
                    isValid = false;
                }
            }

            return isValid;
        }

        private bool IsPasswordValid(String text, out String invalidChars)
        {
            Boolean result = true;

            if (!CheckPasswordValidity(text, out invalidChars))
            {
                App.Instance.BWSetup.LoadErrorMessageBox(MainResource.SET_027_01, String.Format(MainResource.SET_028_01, invalidChars), MainResource.CTA_012, "", "");
                result = false;
            }

            return result;
        }

        private bool CheckPasswordValidity(string inputText, out string invalidChars)
        {
            bool isValid = true;
            invalidChars = "";

            // Null, empty or whitespace-only input skips the scan and counts as valid, with
            // invalidChars left empty.
            if (!string.IsNullOrWhiteSpace(inputText))
            {
                inputText.ToCharArray();

                foreach (char currentChar in inputText)
                {
                    if (!AllowedForPassword(currentChar))
                    {
                        invalidChars += currentChar.ToString();
                    }
                }

                if (!String.IsNullOrEmpty(invalidChars))
                {
                    isValid = false;
                }
            }

            return (isValid);
        }

        /// <summary>
        /// Checks whether a character may be used in a password.
        /// </summary>
        /// <param name="charToCheck">The char to check for.</param>
        /// <returns>True it char is ok to allow, False otherwise.</returns>
        private static bool AllowedForPassword(char charToCheck)
        {
            Boolean allowed = true;

            // The accepted range is ' ' (0x20) through 0xFF. For example, '\n' and '€' (U+20AC,
            // 8364) are rejected, while 'é' (U+00E9, 233) passes.
            if (charToCheck < ' ')
            {
                allowed = false;
            }
            else if (charToCheck > 255)
            {
                allowed = false;
            }

            return (allowed);
        }

        /// <summary>
        /// Returns the CollectionViewSource's view, which follows inserts and removals on
        /// CurrentFoundNetworks.
        /// </summary>
        public System.ComponentModel.ICollectionView GetNetworksView()
        {
            return NetworksView.View;
        }

        /// <summary>
        /// Scans the entries from index 0 up to, but not including, the last one. It returns the
        /// first index whose display name sorts after item in a case-insensitive compare; if none
        /// does, it returns Count - 1.
        /// </summary>
        public int FindInsertPoint(string item, IList<NetworkDetailsModel> currentNetworks)
        {
            int point = 0;
            int length = currentNetworks.Count() - 1;

            // Example with names "Alpha", "Gamma", "Other": "Beta" compares greater than "Alpha",
            // then less than "Gamma", so the result is 1. "Zeta" never compares less, so the loop
            // ends and the result is 2, which places it before the final entry.
            while (point < length)
            {
                if (string.Compare(item, currentNetworks[point].NetworkDisplayName, true) < 0)
                {
                    return point;
                }
                point++;
            }

            return length;
        }

        public void RemoveSameNetwork(NetworkDetailsModel model)
        {
            #region check for networks with same display name

            int sameNameNetworkIndex = 0;
            bool foundSameDisplayName = false;

            // The loop only records the index; removal happens after the foreach, because changing
            // a collection while enumerating it throws InvalidOperationException. The match uses
            // case-sensitive ==, and if several entries share the name, only the last one found is
            // removed.
            foreach (NetworkDetailsModel network in CurrentFoundNetworks)
            {
                if (network.NetworkDisplayName == model.NetworkDisplayName)
                {
                    sameNameNetworkIndex = CurrentFoundNetworks.IndexOf(network);
                    foundSameDisplayName = true;
                }
            }
            if (foundSameDisplayName)
            {
                CurrentFoundNetworks.Remove(CurrentFoundNetworks[sameNameNetworkIndex]);
            }

            #endregion

            #region check for SSID of manually added networks.

            sameNameNetworkIndex = 0;
            foundSameDisplayName = false;

            // The manual list is searched only when the model's full name equals its display name;
            // otherwise this block removes nothing.
            if (model.NetworkFullName == model.NetworkDisplayName)
            {
                foreach (NetworkDetailsModel network in ManuallyAddedNetworks)
                {
                    if (network.NetworkFullName == model.NetworkFullName)
                    {
                        sameNameNetworkIndex = ManuallyAddedNetworks.IndexOf(network);
                        foundSameDisplayName = true;
                    }
                }
            }
            if (foundSameDisplayName)
            {
                ManuallyAddedNetworks.Remove(ManuallyAddedNetworks[sameNameNetworkIndex]);
            }

            #endregion
        }

        /// <summary>
        /// Builds a new list on each call: the unsecured "None" entry first, then five secured
        /// entries that pair codes[i] with displayNames[i] by position.
        /// </summary>
        public IEnumerable<NetworkSecurityTypeModel> GetNetworkSecurityTypes()
        {
            List<NetworkSecurityTypeModel> items = new List<NetworkSecurityTypeModel>();

            items.Add(new NetworkSecurityTypeModel() { Code = "None", DisplayName = MainResource.SET_015_03, IsSecured = false });

            string[] codes = new string[] { "WEP", "WPA AES", "WPA2 AES", "WPA TKIP", "WPA2 TKIP" };
            string[] displayNames = new string[] { MainResource.SET_015_04, MainResource.SET_015_07, MainResource.SET_015_05, MainResource.SET_015_08, MainResource.SET_015_06 };

            // Bounding the loop by both lengths keeps a size mismatch between the arrays from
            // indexing out of range; extra items in the longer array would simply be skipped.
            for (int i = 0; i < codes.Length && i < displayNames.Length; i++)
            {
                NetworkSecurityTypeModel model = new NetworkSecurityTypeModel()
                {
                    Code = codes[i],
                    DisplayName = displayNames[i],
                    IsSecured = true
                };

                items.Add(model);
            }

            return items;
        }

        public void AddToNetworks(IEnumerable<NetworkDetailsModel> list)
        {
            // Each insert point is computed against the collection as it stands after the earlier
            // inserts, so the incoming batch does not need to be sorted.
            foreach (NetworkDetailsModel item in list)
                CurrentFoundNetworks.Insert(FindInsertPoint(item.NetworkDisplayName, CurrentFoundNetworks), item);
        }

        public void AddOtherNetwork(IList<NetworkDetailsModel> currentFoundNetworks)
        {
            // SecurityType = { ... } is a nested initializer without new. It sets properties on
            // the SecurityType object that NetworkDetailsModel already holds, and would throw
            // NullReferenceException if that object were null.
            NetworkDetailsModel network = new NetworkDetailsModel()
            {
                NetworkFullName = "OtherNetwork",
                NetworkDisplayName = MainResource.SET_013_01,
                SecurityType = { IsSecured = false, Code = string.Empty, DisplayName = "None" },
                ArrowVisibility = System.Windows.Visibility.Collapsed
            };
            // The entry goes into both lists so RemoveSameNetwork can find it later. It is
            // appended to the end of the given list rather than placed by FindInsertPoint.
            ManuallyAddedNetworks.Add(network);
            currentFoundNetworks.Add(network);
        }

    }
}
