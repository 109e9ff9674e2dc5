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
        /// A touch raises Clicked here and is marked handled, so no promoted mouse input raises
        /// Click as well. Here handlers receive TouchEventArgs, while a click
        /// passes RoutedEventArgs.
        /// </summary>
        private void TouchButtonControl_OnTouchDown(object sender, TouchEventArgs e)
        {
            e.Handled = true;
            if (Clicked != null)
            {
                Clicked(sender, e);
            }
        }

        #endregion
    }
}
