/*
 * Two TextBlock subclasses, a header and a content block, each with a shadow element that
 * ShowShadow shows or collapses. Each constructor makes the control its own DataContext, so
 * bindings in its markup read its own properties. Before InitializeComponent it also sets the
 * static data-binding trace level to Critical, which affects all bindings in the process.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace EvviLio.CustomUIControls
{
    public partial class TextBlockHeaderControl : TextBlock
    {
        public TextBlockHeaderControl()
        {
            DataContext = this;
            PresentationTraceSources.DataBindingSource.Switch.Level = SourceLevels.Critical;
            InitializeComponent();
        }

        public bool ShowShadow
        {
            set
            {
                textBlockShadowControl.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }

    public partial class TextBlockContentControl : TextBlock
    {
        public TextBlockContentControl()
        {
            DataContext = this;
            PresentationTraceSources.DataBindingSource.Switch.Level = SourceLevels.Critical;
            InitializeComponent();
        }


        public bool ShowShadow
        {
            set
            {
                textBlockShadowControl.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }
}
