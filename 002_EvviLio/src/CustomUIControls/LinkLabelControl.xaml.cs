/*
 * Shows a line of text in which one bracketed section becomes a clickable hyperlink, and draws the
 * same words again in a shadow label. Setting Text stores the raw string and has SetText rebuild
 * the inlines of both labels, piece by piece and in the same order, so the shadow's words line up
 * with the visible ones. Clicking the link passes its URI to Common.Helper.StartBrowser.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace EvviLio.CustomUIControls
{
    /// <summary>
    /// Interaction logic for LinkLabelControl.xaml
    /// </summary>
    public partial class LinkLabelControl : UserControl
    {
        private string text = string.Empty;

        public LinkLabelControl()
        {
            InitializeComponent();
        }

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

        public TextDecorationCollection TextDecorations
        {
            get { return lblControl.TextDecorations; }
            set { lblControl.TextDecorations = value; }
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
            // Returns the raw string as it was set, brackets included, not the rendered words.
            get { return text; }
            set { text = value; SetText(text); }
        }

        public bool ShowShadow
        {
            set { lblShadowControl.Visibility = (value) ? Visibility.Visible : Visibility.Collapsed; }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            Hyperlink link = sender as Hyperlink;
            // Only a Hyperlink with a URI opens the browser; any other sender is ignored.
            if (link != null && link.NavigateUri != null)
                Common.Helper.StartBrowser(link.NavigateUri.ToString());
        }

        /// <summary>
        /// Parses the form text [uri words] text. For "Go [W1 W2 W3] on", it builds the run "Go ",
        /// a hyperlink that shows "W2 W3" and targets W1, and the run " on". The shadow gets plain
        /// runs with the same words.
        /// </summary>
        private void SetText(string currentText)
        {
            lblControl.Inlines.Clear();
            lblShadowControl.Inlines.Clear();

            int start = currentText.IndexOf('[');
            int end = currentText.IndexOf(']');

            // With no bracket pair, or with ']' before '[', the whole string is shown as plain
            // text.
            if (start < 0 || end < 0 || end < start)
            {
                Run normalRun = new Run();
                Run shadowRun = new Run();

                normalRun.Text = currentText;
                shadowRun.Text = currentText;

                lblControl.Inlines.Add(normalRun);
                lblShadowControl.Inlines.Add(shadowRun);
            }
            else
            {
                Run run1 = new Run();
                Run shadowRun1 = new Run();

                run1.Text = currentText.Substring(0, start);
                shadowRun1.Text = run1.Text;

                lblShadowControl.Inlines.Add(shadowRun1);
                lblControl.Inlines.Add(run1);

                start++;

                // Only the first '[' and the first ']' count, and the content between them is
                // split on single spaces.
                string[] split = currentText.Substring(start, (end - start)).Trim().Split(' ');

                // With fewer than two words there is no link text, so the bracketed part is
                // dropped from both labels.
                if (split.Length >= 2)
                {
                    Run hyperlinkRun = new Run();
                    Run shadowHyperlinkRun = new Run();

                    hyperlinkRun.Text = string.Join(" ", split.Skip(1));
                    shadowHyperlinkRun.Text = hyperlinkRun.Text;

                    Hyperlink hyperlink = new Hyperlink(hyperlinkRun);

                    // The label's font and colour are copied when the link is built, so later
                    // changes to them reach the link only when Text is set again.
                    hyperlink.FontFamily = lblControl.FontFamily;
                    hyperlink.FontWeight = LabelFontWeight;
                    hyperlink.FontSize = LabelFontSize;
                    hyperlink.Foreground = LabelColor;

                    hyperlink.Click += Hyperlink_Click;
                    // The first word must form an absolute URI, because it goes straight into the
                    // Uri constructor.
                    hyperlink.NavigateUri = new Uri(split[0].Trim());

                    lblShadowControl.Inlines.Add(shadowHyperlinkRun);
                    lblControl.Inlines.Add(hyperlink);
                }

                Run run2 = new Run();
                Run shadowRun2 = new Run();

                // Everything after the first ']' is plain text, so any later brackets show
                // literally.
                run2.Text = currentText.Substring(end + 1);
                shadowRun2.Text = run2.Text;

                lblShadowControl.Inlines.Add(shadowRun2);
                lblControl.Inlines.Add(run2);

                lblShadowControl.Inlines.Add(new Run());
                lblControl.Inlines.Add(new Run());
            }
        }
    }
}
