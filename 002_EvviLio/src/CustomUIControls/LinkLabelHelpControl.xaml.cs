/*
 * Shows text that may hold one link, written as [URI words], and renders it twice: into lblControl
 * and into the shadow label lblShadowControl, which ShowShadow shows or hides. Setting Text
 * rebuilds the inlines of both labels. In the main label the link becomes a Hyperlink that copies
 * the label's font, weight, size and color at that moment, so set those before Text. Clicking the
 * link hands its URI string to Common.Helper.StartBrowser.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace EvviLio.CustomUIControls
{
    public partial class LinkLabelHelpControl : UserControl
    {
        private string text = string.Empty;

        #region Public Properties

        /// <summary>
        /// Hides the inherited property. Setting it through a LinkLabelHelpControl reference aligns
        /// the inner label, while a FrameworkElement reference still reaches the control's own
        /// property.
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
            get
            {
                return lblControl.TextAlignment;
            }
            set
            {
                lblControl.TextAlignment = value;
            }
        }

        public TextDecorationCollection TextDecorations
        {
            get { return lblControl.TextDecorations; }
            set { lblControl.TextDecorations = value; }
        }

        public Double LabelFontSize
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

        /// <summary>
        /// SetText calls IndexOf on the value, so a null value throws NullReferenceException.
        /// </summary>
        public string Text
        {
            get
            {
                return text;
            }
            set
            {
                text = value;
                SetText(text);
            }
        }

        #endregion

        public LinkLabelHelpControl()
        {
            InitializeComponent();
        }

        #region Event Handlers

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            var link = sender as Hyperlink;

            if (link != null && link.NavigateUri != null)
            {
                Common.Helper.StartBrowser(link.NavigateUri.ToString());
            }
        }

        #endregion

        /// <summary>
        /// For "See [U Help page] now", with U an absolute URI: start is 4 and end is 16, so the
        /// text before is "See ". The bracket body "U Help page" splits into U and the display text
        /// "Help page", and the trailing text is " now".
        /// </summary>
        private void SetText(string currentText)
        {
            lblControl.Inlines.Clear();
            lblShadowControl.Inlines.Clear();

            // Only the first '[' and the first ']' count. If the ']' comes before the '[', or
            // either is missing, the whole text shows plain, and any later brackets stay in the
            // trailing text.
            var hyperlinkStart = currentText.IndexOf('[');
            var hyperlinkEnd = currentText.IndexOf(']');

            if (hyperlinkStart >= 0 && hyperlinkEnd >= 0 && hyperlinkEnd >= hyperlinkStart) // we have hyperlinks in the text, extract it out 
            {
                var beforeHyperlinkText = new Run();
                var beforeHyperlinkShadowText = new Run();

                beforeHyperlinkText.Text = currentText.Substring(0, hyperlinkStart);
                beforeHyperlinkShadowText.Text = beforeHyperlinkText.Text;

                lblShadowControl.Inlines.Add(beforeHyperlinkShadowText);
                lblControl.Inlines.Add(beforeHyperlinkText);

                hyperlinkStart++;

                var linkText = currentText.Substring(hyperlinkStart, hyperlinkEnd - hyperlinkStart).Trim().Split(' ');

                // Empty or one-word brackets make no link, and their contents are dropped from
                // both labels.
                if (linkText.Length >= 2)
                {
                    var linkDisplayText = new Run();
                    var linkShadowText = new Run();

                    linkDisplayText.Text = string.Join(" ", linkText.Skip(1));
                    linkShadowText.Text = linkDisplayText.Text;

                    var hyperlink = new Hyperlink(linkDisplayText);
                    hyperlink.FontFamily = lblControl.FontFamily;
                    hyperlink.FontWeight = LabelFontWeight;
                    hyperlink.FontSize = LabelFontSize;
                    hyperlink.Foreground = LabelColor;
                    hyperlink.Click += Hyperlink_Click;
                    // The first word must be an absolute URI, or the Uri constructor throws
                    // UriFormatException.
                    hyperlink.NavigateUri = new Uri(linkText[0].Trim());

                    // The shadow gets the same words as plain text, so both labels lay out alike.
                    lblShadowControl.Inlines.Add(linkShadowText);
                    lblControl.Inlines.Add(hyperlink);
                }

                var remainingText = new Run ();
                var remainingShadowText = new Run();

                remainingText.Text = currentText.Substring(hyperlinkEnd + 1);
                remainingShadowText.Text = remainingText.Text;

                lblShadowControl.Inlines.Add(remainingShadowText);
                lblControl.Inlines.Add(remainingText);

                lblShadowControl.Inlines.Add(new Run());
                lblControl.Inlines.Add(new Run());
            }
            else
            {
                var textRun = new Run();
                var shadowTextRun = new Run();

                textRun.Text = currentText;
                shadowTextRun.Text = currentText;

                lblControl.Inlines.Add(textRun);
                lblShadowControl.Inlines.Add(shadowTextRun);
            }
        }

        public bool ShowShadow
        {
            set
            {
                lblShadowControl.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }
}
