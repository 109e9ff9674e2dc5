/*
 * Wraps a text box with two optional behaviours: a placeholder shown while the box is empty and
 * unfocused, and an IValidator that rolls back any edit it rejects. The field text holds the last
 * accepted content. isDefaultText marks when the box only shows the placeholder, and then Text
 * reads as empty. Writes made inside the control go through SetText, which unhooks the change
 * handler, so placeholder swaps and rollbacks are neither validated nor reported. The focus
 * handlers are attached only by SetDefaultText.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EvviLio.Interfaces;

namespace EvviLio.CustomUIControls
{
    /// <summary>
    /// Interaction logic for TextControl.xaml
    /// </summary>
    public partial class TextControl : UserControl
    {
        public TextControl()
        {
            InitializeComponent();
        }

        public event Action<object, TextChangedEventArgs> TextChanged;

        private bool isDefaultText = false;

        private IValidator validator;
        public IValidator Validator
        {
            get { return validator; }
            set { validator = value; }
        }

        /// <summary>
        /// Last content that passed validation, which Undo writes back.
        /// </summary>
        private string text = string.Empty;

        private string defaultText = string.Empty;

        private object _synkLock = new object();

        public bool IsReadOnly
        {
            get { return txtControl.IsReadOnly; }
            set 
            { 
                txtControl.IsReadOnly = value;
                // Read-only also makes the box unfocusable and drops keyboard focus if the box
                // currently holds it.
                txtControl.Focusable = !value;

                if (txtControl.IsFocused && value)
                    Keyboard.ClearFocus();
            }
        }

        public TextAlignment TextAlignment
        {
            get { return txtControl.TextAlignment; }
            set { txtControl.TextAlignment = value; }
        }

        public string Text
        {
            get { return (isDefaultText) ? string.Empty : txtControl.Text; }
            // Writes straight to the box, so the change handler runs: the text is validated, the
            // placeholder flag is cleared and TextChanged is raised.
            set { txtControl.Text = value; }
        }

        public int MaxLength
        {
            get { return txtControl.MaxLength; }
            set { txtControl.MaxLength = value; }
        }

        public void SetDefaultText(string defaultText)
        {
            this.defaultText = defaultText;

            // The placeholder replaces the content only when the box is blank, so existing text is
            // kept.
            if (string.IsNullOrWhiteSpace(txtControl.Text))
            {
                SetText(this.defaultText);
                isDefaultText = true;
            }

            // Removing each handler before adding it keeps a single subscription even when this is
            // called repeatedly.
            txtControl.GotFocus -= txtControl_GotFocus;
            txtControl.GotFocus += txtControl_GotFocus;
            txtControl.LostFocus -= txtControl_LostFocus;
            txtControl.LostFocus += txtControl_LostFocus;
        }

        public void SetAlwaysScrollToEnd(bool state)
        {
            ScrollingTextBoxUtil.SetAlwaysScrollToEnd(txtControl, state);
            txtControl.TextWrapping = (state) ? TextWrapping.NoWrap : TextWrapping.Wrap;
        }

        public TextWrapping TextWrapping
        {
            get { return txtControl.TextWrapping; }
            set { txtControl.TextWrapping = value; }
        }

        public void Undo()
        {
            SetText(text);
        }

        private void txtControl_TextChanged(object sender, TextChangedEventArgs e)
        {
            // A rejected edit is replaced by the last accepted text, and subscribers are not told.
            if (Validator != null && e.Changes != null && !validator.IsValid(Text))
            {
                Undo();
                return;
            }

            isDefaultText = false;

            if (TextChanged != null)
                TextChanged(sender, e);

            // Updated after subscribers run, so during TextChanged this field still holds the
            // previously accepted value.
            text = txtControl.Text;
        }

        private void txtControl_GotFocus(object sender, RoutedEventArgs e)
        {
            if (txtControl.IsReadOnly || !txtControl.IsEnabled)
                return;

            if (string.IsNullOrWhiteSpace(defaultText))
                return;

            // On focus the placeholder is cleared so the user types into an empty box.
            if (isDefaultText)
                SetText(string.Empty);
        }

        private void txtControl_LostFocus(object sender, RoutedEventArgs e)
        {
            if (txtControl.IsReadOnly || !txtControl.IsEnabled)
                return;

            if (string.IsNullOrWhiteSpace(defaultText))
                return;

            // Leaving the box blank puts the placeholder back and marks it so Text still reads as
            // empty.
            if (string.IsNullOrWhiteSpace(txtControl.Text))
            {
                SetText(defaultText);
                isDefaultText = true;
            }
        }

        private void SetText(string textToSet)
        {
            lock (_synkLock)
            {
                // The handler is detached for the write so the change skips validation, the
                // placeholder flag and TextChanged.
                txtControl.TextChanged -= txtControl_TextChanged;
                txtControl.Text = textToSet;
                txtControl.TextChanged += txtControl_TextChanged;
            }
        }
    }
}
