/*
 * Negates a Boolean in both directions of a binding, so true binds as false and false as true,
 * while any non-Boolean value, null included, yields UnsetValue.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Peldenor.Cake.Desktop.Converters
{
    [ValueConversion(typeof(Boolean), typeof(Boolean))]
    public class InvertBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Boolean)
                return !((Boolean)value);

            return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Boolean)
                return !((Boolean)value);

            return DependencyProperty.UnsetValue;
        }
    }
}
