/*
 * Binds nullable Single and Double values to text: numbers are formatted with the binding's
 * culture, and an empty string stands for null. Text is parsed back with the same culture,
 * allowing thousands separators and exponents.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Peldenor.Cake.Desktop.Converters
{
    [ValueConversion(typeof(String), typeof(Double?))]
    [ValueConversion(typeof(String), typeof(Single?))]
    public class NullableConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Single?)
            {
                var f = (Single?)value;
                if(f == null)
                    return String.Empty;

                return f.Value.ToString(culture);
            }

            if (value is Double)
            {
                var d = (Double?)value;
                if (d == null)
                    return String.Empty;

                return d.Value.ToString(culture);
            }
            return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var str = value as String;
            if (String.IsNullOrEmpty(str))
                return null;

            Double param;
            // Example with an en-US culture: "1,234.5" parses to 1234.5, "" or null gives null,
            // and "12a" gives UnsetValue, so the source keeps its value. For a Single? target the
            // parsed Double is narrowed to Single.
            if (!Double.TryParse(str, NumberStyles.Float | NumberStyles.AllowThousands, culture, out param))
                return DependencyProperty.UnsetValue;

            if (targetType == typeof(Single?))
                return (Single)param;

            if (targetType == typeof(Double?))
                return param;

            return DependencyProperty.UnsetValue;
        }
    }
}
