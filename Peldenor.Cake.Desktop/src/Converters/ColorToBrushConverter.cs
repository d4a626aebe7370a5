/*
 * Converts between a Color or a colour string and a SolidColorBrush, in both directions. For
 * example, "Red" or "#FF0000" becomes a red brush, and converting back to String gives the brush
 * colour in "#AARRGGBB" form, here "#FFFF0000".
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Peldenor.Cake.Desktop.Converters
{
    [ValueConversion(typeof(Color), typeof(Brush))]
    [ValueConversion(typeof(String), typeof(Brush))]
    public class ColorToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Color)
                return new SolidColorBrush((Color)value);

            var colorName = value as String;
            if(!String.IsNullOrEmpty(colorName))
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorName));

            // Null, empty strings and other types give UnsetValue, which makes the binding use its
            // fallback value or the property's default.
            return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var brush = value as SolidColorBrush;
            if(brush != null)
            {
                if (targetType == typeof(Color))
                    return brush.Color;

                if (targetType == typeof(String))
                    return brush.Color.ToString();
            }

            return DependencyProperty.UnsetValue;
        }
    }
}
