/*
 * Formats a whole number of seconds as minutes and zero-padded seconds for display, returning an
 * empty string for anything that is not an int.
 */
using System.Globalization;

namespace PelriVan
{
    public class SecondsToTimeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is int)
            {
                int s = (int)value;
                bool neg = s < 0;
                int a = Math.Abs(s);
                // For -75, a is 75, giving "-1:15"; for 65 the result is "1:05".
                return (neg ? "-" : "") + (a / 60) + ":" + (a % 60 < 10 ? "0" : "") + (a % 60);
            }
            return "";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
