/*
 * Shows a Single or Double as text, with NaN shown as an empty string, and parses text back, with
 * an empty string giving NaN. For example, 2.5 becomes "2.5" and NaN becomes "". Going back, ""
 * becomes NaN, while "abc" gives UnsetValue, so the source is left unchanged.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Peldenor.Cake.Desktop.Converters
{
    [ValueConversion(typeof(String), typeof(Double))]
    [ValueConversion(typeof(String), typeof(Single))]
    public class NotANumberConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Single)
            {
                var f = (Single)value;
                if (!Single.IsNaN(f))
                    return f.ToString();

                return String.Empty;
            }
            
            if(value is Double)
            {
                var d = (Double)value;
                if (!Double.IsNaN(d))
                    return d.ToString();

                return String.Empty;
            }
            return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var str = value as String;

            Double param;

            // Formatting and parsing use the current thread culture, since the culture argument is
            // not passed on; for a Single target the parsed Double is narrowed to Single.
            if (String.IsNullOrEmpty(str))
                param = Double.NaN;
            else if (!Double.TryParse(str, out param))
                return DependencyProperty.UnsetValue;
            

            if (targetType == typeof(Single))
                return Double.IsNaN(param) ? Single.NaN : (Single)param;
            
            if (targetType == typeof(Double))
                return Double.IsNaN(param) ? Double.NaN : param;

            return DependencyProperty.UnsetValue;
        }
    }
}
