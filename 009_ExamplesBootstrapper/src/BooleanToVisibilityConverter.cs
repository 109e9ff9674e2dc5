/*
 * Maps a bound value to a WPF Visibility for one-way bindings. The value is read as a boolean and
 * optionally inverted; true gives Visible, and false gives Hidden or Collapsed depending on
 * UseHidden.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Examples.Bootstrapper
{
    public sealed class BooleanToVisibilityConverter : IValueConverter
    {
        public bool IsReversed { get; set; }
        public bool UseHidden { get; set; }
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value reads as false, and a string that is not a boolean throws. Example:
            // with IsReversed set, true becomes false and gives Collapsed.
            var boolValue = System.Convert.ToBoolean(value, CultureInfo.InvariantCulture);

            if (IsReversed)
                boolValue = !boolValue;

            if (boolValue)
                return Visibility.Visible;

            return UseHidden ? Visibility.Hidden : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Conversion is one-way, so a two-way binding fails on write-back.
            throw new NotSupportedException();
        }
    }
}
