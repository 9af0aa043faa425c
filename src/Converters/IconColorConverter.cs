/*
 * Turns a one-letter icon code into a brush for WPF bindings: "W", "D" and "M" each get a fixed
 * colour and anything else gets gray; a new brush is built per call, and conversion works one way
 * only.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace ObtaZo.Converters
{
    public class IconColorConverter : IValueConverter
    {
        public object? Convert(object? value, Type? targetType, object? parameter, CultureInfo? culture)
        {
            // Null and non-string values skip the switch and fall through to gray.
            if (value is string type && !string.IsNullOrEmpty(type))
            {
                return type switch
                {
                    "W" => new SolidColorBrush(Color.FromRgb(46, 125, 50)),  // Green (Winner)
                    "D" => new SolidColorBrush(Color.FromRgb(255, 160, 0)),  // Amber (Draw)
                    "M" => new SolidColorBrush(Color.FromRgb(33, 150, 243)), // Blue (Match/Game)
                    _ => Brushes.Gray
                };
            }
            return Brushes.Gray;
        }

        public object? ConvertBack(object? value, Type? targetType, object? parameter, CultureInfo? culture)
        {
            throw new NotSupportedException();
        }
    }
}
