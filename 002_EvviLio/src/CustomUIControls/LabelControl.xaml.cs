/*
 * Wraps a text label and a shadow copy behind it, forwarding alignment, font, colour and text
 * settings to the main label and letting the shadow be shown or collapsed; clicks on the label are
 * passed on through OnImageClicked.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace EvviLio.CustomUIControls
{
    /// <summary>
    /// Interaction logic for LabelControl.xaml
    /// </summary>
    public partial class LabelControl : UserControl
    {
        public LabelControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// These are declared without override, so they hide the UserControl members of the same
        /// name and move the inner label rather than the control itself.
        /// </summary>
        public HorizontalAlignment HorizontalAlignment
        {
            get { return lblControl.HorizontalAlignment; }
            set { lblControl.HorizontalAlignment = value; }
        }

        public VerticalAlignment VerticalAlignment
        {
            get { return lblControl.VerticalAlignment; }
            set { lblControl.VerticalAlignment = value; }
        }

        public TextAlignment TextAlignment
        {
            get { return lblControl.TextAlignment; }
            set { lblControl.TextAlignment = value; }
        }

        public double LabelFontSize
        {
            get { return lblControl.FontSize; }
            set { lblControl.FontSize = value; }
        }

        public FontWeight LabelFontWeight
        {
            get { return lblControl.FontWeight; }
            set { lblControl.FontWeight = value; }
        }

        public Brush LabelColor
        {
            get { return lblControl.Foreground; }
            set { lblControl.Foreground = value; }
        }

        public string Text
        {
            get { return lblControl.Text; }
            set { lblControl.Text = value; }
        }

        public bool ShowShadow
        {
            // Write-only, and it changes nothing but the shadow's visibility.
            set { lblShadowControl.Visibility = (value) ? Visibility.Visible : Visibility.Collapsed; }
        }

        public event Action<object, RoutedEventArgs> OnImageClicked;

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The hand cursor is chosen once on load, so a handler attached after loading leaves
            // the default cursor.
            if (OnImageClicked != null)
                lblControl.Cursor = Cursors.Hand;
        }

        private void lblControl_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Raised when the left button is released over the label, with the original sender and
            // event args passed through.
            if (OnImageClicked != null)
                OnImageClicked(sender, e);
        }
    }
}
