/*
 * A user control that shows an image and raises OnImageClicked when the left mouse button is
 * released over it. It swaps between a normal and a disabled picture as IsEnabled changes.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;

namespace EvviLio.CustomUIControls
{
    public partial class ImageButton : UserControl
    {
        public event Action<object, RoutedEventArgs> OnImageClicked;

        private ImageSource enabledImageSource = null;
        private ImageSource disabledImageSource = null;

        /// <summary>
        /// Setting stores the normal picture and shows it at once, even while the control is
        /// disabled. Reading returns whatever imgControl shows, which may be the disabled picture.
        /// </summary>
        public ImageSource ImageSource
        {
            get
            {
                return imgControl.Source;
            }
            set
            {
                enabledImageSource = value;
                imgControl.Source = value;
            }
        }

        /// <summary>
        /// Only stored here; the picture appears at the next change of IsEnabled to false.
        /// </summary>
        public ImageSource DisabledImageSource
        {
            get
            {
                return disabledImageSource;
            }
            set
            {
                disabledImageSource = value;
            }
        }

        public ImageButton()
        {
            InitializeComponent();
        }

        /// <summary>
        /// If the source for the new state is null, the current picture stays in place.
        /// </summary>
        private void UserControl_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsEnabled)
            {
                if (enabledImageSource != null)
                {
                    imgControl.Source = enabledImageSource;
                }
            }
            else
            {
                if (disabledImageSource != null)
                {
                    imgControl.Source = disabledImageSource;
                }
            }
        }

        private void imgControl_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (OnImageClicked != null)
            {
                OnImageClicked(sender, e);
            }
        }
    }
}
