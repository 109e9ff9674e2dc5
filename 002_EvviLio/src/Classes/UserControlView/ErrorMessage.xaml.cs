/*
 * Shows a modal message window over a parent window with one to three caption buttons and returns
 * the button that closed it. ShowBox does all the work: it builds the window, keeps it and the
 * parent in static fields, dims the parent and blocks in ShowDialog. The click handlers and
 * CloseErrorBox write their result into the shared static returnData and close the window. ShowBox
 * then restores the parent, clears the stored instance and returns that result. Because the
 * instance is static, only one box can be open at a time.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using EvviLio.CustomUIControls;
using EvviLio.Resources;
using EvviLio.Common.Enums;

namespace EvviLio.Classes.UserControlView
{
    /// <summary>
    /// Interaction logic for ErrorMessage.xaml
    /// </summary>

    [ExcludeFromCodeCoverage]
    public partial class ErrorMessage : Window
    {
        /// <summary>
        /// Result that ShowBox hands back. It is reset to None before the dialog opens and is
        /// overwritten by whichever handler closes the window.
        /// </summary>
        static ErrorMessageButtons returnData;
        /// <summary>
        /// The box currently showing, or null when none is open. ShowBox tests it to refuse a
        /// second, concurrent box.
        /// </summary>
        static ErrorMessage newMessageBox;
        //Reference to our parent window
        static Window parentWindow;

        public ErrorMessage()
        {
            InitializeComponent();
            // Pointing DataContext at the window itself makes any bindings in the XAML resolve
            // against its own members.
            DataContext = this;
        }

        public static ErrorMessageButtons ShowBox(Window parentLocation, string title, string content, string rightButton, string middleButton = "", string leftButton = "")
        {
            // A call made while a box is already open returns None at once and shows nothing.
            if (newMessageBox != null)
            {
                return ErrorMessageButtons.None;
            }

            newMessageBox = new ErrorMessage();
            parentWindow = parentLocation;
            // If setting Owner throws, the text is shown in a plain MessageBox instead. The static
            // slot is then cleared so later calls are not blocked, and None is returned.
            try{
                newMessageBox.Owner = parentWindow;
            } catch {
                MessageBox.Show(content, title);
                newMessageBox = null;
                return ErrorMessageButtons.None;
            }
            newMessageBox.TitleTxt.Text = title;
            newMessageBox.ContentTxt.Text = content;
            newMessageBox.btnLeft.Content = leftButton;
            newMessageBox.btnMiddle.Content = middleButton;
            newMessageBox.btnRight.Content = rightButton;

            parentWindow.Opacity = 0.5;

            // The layout depends on which captions are empty. With only a right caption, only the
            // right button shows. With a middle but no left caption, the middle and right buttons
            // show. Any left caption shows all three buttons, even when the middle caption is
            // empty. Focus goes to the leftmost visible button.
            if (string.IsNullOrEmpty(middleButton) && string.IsNullOrEmpty(leftButton))
            {
                newMessageBox.btnLeft.Visibility = Visibility.Collapsed;
                newMessageBox.btnMiddle.Visibility = Visibility.Collapsed;
                newMessageBox.btnRight.Focus();
            }
            else if (!string.IsNullOrEmpty(middleButton) && string.IsNullOrEmpty(leftButton))
            {
                newMessageBox.btnLeft.Visibility = Visibility.Collapsed;
                newMessageBox.btnMiddle.Visibility = Visibility.Visible;
                newMessageBox.btnMiddle.Focus();
            }
            else
            {
                newMessageBox.btnLeft.Visibility = Visibility.Visible;
                newMessageBox.btnMiddle.Visibility = Visibility.Visible;
                newMessageBox.btnLeft.Focus();
            }

            // Subscribing lets BWSetup close the box from outside. The result is preset to None,
            // so a close from BWSetup or from the window frame reports None.
            App.Instance.BWSetup.CloseErrorBox += CloseErrorBox;
            returnData = ErrorMessageButtons.None;

            // ShowDialog blocks until the window closes, so the cleanup below runs only after a
            // handler or the frame has closed it.
            newMessageBox.ShowDialog();
            App.Instance.BWSetup.CloseErrorBox -= CloseErrorBox;
            parentWindow.Opacity = 1;

            // Clearing the instance reopens the guard at the top of ShowBox for the next call.
            newMessageBox = null;

            return returnData;
        }

        /// <summary>
        /// BWSetup raises this to dismiss the box from outside. The handler unsubscribes itself
        /// first and leaves the result as None.
        /// </summary>
        private static void CloseErrorBox(object sender, System.EventArgs eventArgs)
        {
            App.Instance.BWSetup.CloseErrorBox -= CloseErrorBox;
            returnData = ErrorMessageButtons.None;
            parentWindow.Opacity = 1;
            newMessageBox.Close();
        }

        /// <summary>
        /// Each button handler records its own value, unsubscribes from the external close event
        /// and restores the parent's opacity before closing. ShowBox then returns that value.
        /// </summary>
        private void btnLeft_Click(object sender, RoutedEventArgs e)
        {
            App.Instance.BWSetup.CloseErrorBox -= CloseErrorBox;
            returnData = ErrorMessageButtons.LeftButton;
            parentWindow.Opacity = 1;
            newMessageBox.Close();
        }

        private void btnMiddle_Click(object sender, RoutedEventArgs e)
        {
            App.Instance.BWSetup.CloseErrorBox -= CloseErrorBox;
            returnData = ErrorMessageButtons.MiddleButton;
            parentWindow.Opacity = 1;
            newMessageBox.Close();
        }

        private void btnRight_Click(object sender, RoutedEventArgs e)
        {
            App.Instance.BWSetup.CloseErrorBox -= CloseErrorBox;
            returnData = ErrorMessageButtons.RightButton;
            parentWindow.Opacity = 1;
            newMessageBox.Close();
        }
    }
}
