/*
 * An attached boolean property that works only on a TextBox. Setting it to true scrolls to the end
 * at once, then keeps following the end on each text change while the caret sits there. Setting it
 * to false unsubscribes the handler. Applying it to anything other than a TextBox throws
 * InvalidOperationException.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace EvviLio.CustomUIControls
{
    public static class ScrollingTextBoxUtil
    {
        public static readonly DependencyProperty AlwaysScrollToEndProperty =
        DependencyProperty.RegisterAttached("AlwaysScrollToEnd",
                                              typeof(bool),
                                             typeof(ScrollingTextBoxUtil),
                                              new PropertyMetadata(false, AlwaysScrollToEndChanged));

        /// <summary>
        /// Runs only when the value changes, so setting true again does not add the handler twice.
        /// Because the handler is a static method, -= removes the same delegate.
        /// </summary>
        private static void AlwaysScrollToEndChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            TextBox logTextBox = sender as TextBox;

            if (logTextBox != null)
            {
                if (e.NewValue != null && (bool)e.NewValue)
                {
                    logTextBox.ScrollToEnd();
                    logTextBox.TextChanged += TextChanged;
                }
                else
                {
                    logTextBox.TextChanged -= TextChanged;
                }
            }
            else
            {
                // panic
                throw new InvalidOperationException("The attached AlwaysScrollToEnd property can only be applied to TextBox instances.");
            }
        }

        public static bool GetAlwaysScrollToEnd(TextBox textBox)
        {
            if (textBox == null)
            {
                throw new ArgumentNullException("textBox");
            }

            return (bool)textBox.GetValue(AlwaysScrollToEndProperty);
        }

        public static void SetAlwaysScrollToEnd(TextBox textBox, bool alwaysScrollToEnd)
        {
            if (textBox == null)
            {
                throw new ArgumentNullException("textBox");
            }

            textBox.SetValue(AlwaysScrollToEndProperty, alwaysScrollToEnd);
        }

        private static void TextChanged(object sender, TextChangedEventArgs e)
        {
            var tb = (TextBox)sender;
            // Follows the text only while the caret is already at the end, so editing earlier in
            // the text is not disturbed. It scrolls horizontally only, to the right edge of the
            // caret.
            if (tb.CaretIndex == tb.Text.Length)
            {
                tb.CaretIndex = tb.Text.Length;
                tb.ScrollToHorizontalOffset(tb.GetRectFromCharacterIndex(tb.CaretIndex).Right);
            }
        }

    }
}
