/*
 * Wraps a password box, forwarding its password and maximum length and re-raising its
 * PasswordChanged event with the original sender and args.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace EvviLio.CustomUIControls
{
    /// <summary>
    /// Interaction logic for PasswordControl.xaml
    /// </summary>
    public partial class PasswordControl : UserControl
    {
        public PasswordControl()
        {
            InitializeComponent();
        }

        public string Password
        {
            get { return txtControl.Password; }
            set { txtControl.Password = value; }
        }

        public int MaxLength
        {
            get { return txtControl.MaxLength; }
            set { txtControl.MaxLength = value; }
        }

        public event Action<object, RoutedEventArgs> PasswordChanged;

        private void txtControl_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Raised only when a subscriber exists; the password itself is not passed and must be
            // read from Password.
            if (PasswordChanged != null)
                PasswordChanged(sender, e);
        }
    }
}
