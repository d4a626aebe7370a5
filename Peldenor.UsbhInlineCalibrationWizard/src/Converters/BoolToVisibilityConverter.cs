/*
 * Maps booleans to the two configurable Visibility values for WPF bindings, either a single bool
 * or several ANDed together, and maps a Visibility back to a bool for single bindings.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Peldenor.UsbhInlineCalibrationWizard.Converters
{
    /// <summary>
    /// This class converts sets of booleans to visibility for controls
    /// </summary>
    [ValueConversion(typeof(bool), typeof(Visibility))]
    public class BoolToVisibilityConverter : IValueConverter, IMultiValueConverter
    {
        public Visibility TrueVisibility { get; set; }
        public Visibility FalseVisibility { get; set; }
        public BoolToVisibilityConverter()
        {
            TrueVisibility = Visibility.Visible;
            // Hidden rather than Collapsed, so by default a false value keeps the control's layout
            // space.
            FalseVisibility = Visibility.Hidden;
        }
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or non-bool input gives null rather than either visibility.
            if (!(value is bool)) return null;
            return ((bool)value) ? TrueVisibility : FalseVisibility;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // TrueVisibility is checked first, so if both properties hold the same value that
            // value converts back to true; any other value gives null.
            if (object.Equals(value, TrueVisibility))
                return true;
            if (object.Equals(value, FalseVisibility))
                return false;
            return null;
        }
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            bool result = true;
            // Values that are not bool are skipped, so an empty array or one with no bools gives
            // TrueVisibility; {true, null, false} gives FalseVisibility.
            foreach (object value in values)
                if (value is bool)
                    result = result && (bool)value;
            return (result) ? TrueVisibility : FalseVisibility;
        }
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
