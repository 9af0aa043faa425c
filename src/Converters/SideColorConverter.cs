/*
 * Colours a trade side for display: BUY, in any letter case, becomes blue and SELL becomes red,
 * with each brush parsed from its hex string on every call, while any other value falls back to
 * white. Binding back is not supported and throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace ObtaZo.Converters
{
    public class SideColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string side)
            {
                // The side passed already represents the Trader Side (e.g., BUY used the ask of the Taker's token)
                if (string.Equals(side, "BUY", StringComparison.OrdinalIgnoreCase)) 
                    return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0698F4"));

                if (string.Equals(side, "SELL", StringComparison.OrdinalIgnoreCase)) 
                    return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F44336"));
            }
            // Null, non-string and unrecognised sides all land here.
            return Brushes.White;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
