/*
 * Two one-way converters for order-side codes: one shows "B" and "S" as the words Buy and Sell,
 * the other maps them to the Buy and Sell brushes set on the converter instance. Both ConvertBack
 * methods throw, so bindings that use them must not write back.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// "B" shows as "Buy", "S" as "Sell".
    /// </summary>
    public class BuySellTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string side = value as string;
            // Any other string passes through unchanged, and a non-string value becomes null
            // through the as cast.
            return side == "B" ? "Buy" : side == "S" ? "Sell" : side;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// "B" gives the Buy brush, "S" the Sell brush, anything else none.
    /// </summary>
    public class BuySellBrushConverter : IValueConverter
    {
        public Brush Buy { get; set; }
        public Brush Sell { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string side = value as string;
            return side == "B" ? Buy : side == "S" ? Sell : Brushes.Transparent;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
