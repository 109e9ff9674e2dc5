/*
 * Wraps a text box that holds an IPv4 address in dotted form, checks it against a pattern,
 * normalizes it and returns it as an IPAddress or as a string. GetIPAddress is the one parse
 * point: GetIPAddressString, SetIPAddress and the lost-focus check all go through it. Text changes
 * go to the per-instance OnIPAddress callback. Focus and validation errors go to two static
 * handlers shared by every instance, so one subscriber hears from all IP address controls at once.
 * Errors are reported only once a ValidationMessage has been set.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using EvviLio.Resources;

namespace EvviLio.CustomUIControls
{
    /// <summary>
    /// Interaction logic for IPAddressControl.xaml
    /// </summary>
    public partial class IPAddressControl : UserControl
    {
        /// <summary>
        /// Event data that carries an action instead of running it, so the handler decides whether
        /// and when the error message box appears.
        /// </summary>
        public class IPAddressEventArgs : EventArgs
        {
            public Action fireAction;

            public IPAddressEventArgs(Action newAction)
            {
                fireAction = newAction;
            }
        }

        private string validationMessage = string.Empty;

        public Action OnIPAddress;

        /// <summary>
        /// Static, so one subscription covers every IPAddressControl, and the sending control
        /// arrives as sender.
        /// </summary>
        public static EventHandler<IPAddressEventArgs> IPAddressError;
        public static EventHandler<IPAddressEventArgs> IPAddressGainedFocus;

        public IPAddressControl()
        {
            InitializeComponent();
        }

        public bool IsReadOnly
        {
            get { return txtIPAddress.IsReadOnly; }
            set { txtIPAddress.IsReadOnly = value; }
        }

        public VerticalAlignment TextVerticalAlignment
        {
            get { return txtIPAddress.VerticalAlignment; }
            set { txtIPAddress.VerticalAlignment = value; }
        }

        public TextAlignment TextAlignment
        {
            get { return txtIPAddress.TextAlignment; }
            set { txtIPAddress.TextAlignment = value; }
        }

        public string Text
        {
            get { return txtIPAddress.Text; }
            set { txtIPAddress.Text = value; }
        }

        public string ValidationMessage
        {
            get { return validationMessage; }
            set { validationMessage = value; }
        }

        public IPAddress GetIPAddress()
        {
            // The trimmed text must be exactly four dot-separated octets, each one to three digits
            // in 0..255, so leading zeros such as 010 pass; anything else gives null.
            if (!Regex.IsMatch(txtIPAddress.Text.Trim(), @"^([01]?\d\d?|2[0-4]\d|25[0-5])\.([01]?\d\d?|2[0-4]\d|25[0-5])\.([01]?\d\d?|2[0-4]\d|25[0-5])\.([01]?\d\d?|2[0-4]\d|25[0-5])$"))
                return null;

            IPAddress ipAddressResult;
            string decimalText = string.Join(".", Array.ConvertAll(txtIPAddress.Text.Trim().Split('.'), octet => int.Parse(octet).ToString()));
            if (IPAddress.TryParse(decimalText, out ipAddressResult))
                return ipAddressResult;

            return null;
        }

        public string GetIPAddressString()
        {
            IPAddress address = GetIPAddress();

            if (address == null)
                return string.Empty;
            else
                return address.ToString();
        }

        public void SetIPAddress(IPAddress address)
        {
            if (address == null)
                Clear();
            else
                SetIPAddress(address.ToString());
        }

        public void SetIPAddress(string addressString)
        {
            if (string.IsNullOrWhiteSpace(addressString))
                Clear();
            else
            {
                // The raw text is written first so GetIPAddressString can read it back; the box
                // ends up holding the normalized address, or empty if the input did not parse.
                txtIPAddress.Text = addressString;
                txtIPAddress.Text = GetIPAddressString();
            }
        }

        private void Clear()
        {
            txtIPAddress.Text = string.Empty;
        }

        private void txtIPAddress_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (OnIPAddress != null)
                OnIPAddress.Invoke();
        }

        private void txtIPAddress_OnGotFocus(object sender, RoutedEventArgs e)
        {
            if (IPAddressGainedFocus != null)
                IPAddressGainedFocus.Invoke(this, null);
        }

        private void txtIPAddress_LostFocus(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(ValidationMessage))
                return;

            if (string.IsNullOrWhiteSpace(txtIPAddress.Text))
                return;

            // Only a non-blank entry that fails to parse is reported, and the message box runs
            // only if the handler invokes fireAction.
            if (GetIPAddress() == null && IPAddressError != null)
                IPAddressError.Invoke(this, new IPAddressEventArgs(() =>
                    App.Instance.BWSetup.LoadErrorMessageBox(MainResource.EDT_010_01, ValidationMessage, MainResource.CTA_012, string.Empty, string.Empty)
                ));
        }
    }
}
