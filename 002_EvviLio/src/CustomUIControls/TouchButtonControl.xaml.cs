using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace EvviLio.CustomUIControls
{
    public partial class TouchButtonControl : Button
    {
        #region Properties

        public TouchButtonControl()
        {
            InitializeComponent();
        }

        public delegate void ButtonClickedEventHandler(object sender, RoutedEventArgs e);

        public event ButtonClickedEventHandler Clicked;

        #endregion

        #region Event Handlers

        private void TouchButtonControl_OnClick(object sender, RoutedEventArgs e)
        {
            if (Clicked != null)
            {
                Clicked(sender, e);
            }
        }

        /// <summary>
        /// A touch raises Clicked here, and the promoted mouse input can raise Click as well, so
        /// subscribers may see two calls. Here handlers receive TouchEventArgs, while a click
        /// passes RoutedEventArgs.
        /// </summary>
        private void TouchButtonControl_OnTouchDown(object sender, TouchEventArgs e)
        {
            if (Clicked != null)
            {
                Clicked(sender, e);
            }
        }

        #endregion
    }
}
