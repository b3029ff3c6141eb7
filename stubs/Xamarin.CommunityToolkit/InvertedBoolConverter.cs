// Stand-in for Xamarin.CommunityToolkit.Converters.InvertedBoolConverter (toolkit package not
// served here).
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.Converters
{
    /// <summary>
    /// Unlike the toolkit's, no markup extension; use it as a resource.
    /// </summary>
    public class InvertedBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => Invert(value);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Invert(value);

        static object Invert(object value)
        {
            if (value is bool b)
                return !b;
            throw new ArgumentException("Value is not a bool.", nameof(value));
        }
    }
}
