/*
 * Negates a bound bool in both directions; null or any non-bool value yields false.
 */
#nullable enable

using System;
using System.Globalization;
using Xamarin.Forms;

namespace RalroNex.Converters
{
    public class BoolInverterConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (value is bool) ? !(bool)value : false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // ConvertBack applies the same negation, so two-way bindings round-trip: true shows as
            // false and returns as true.
            return (value is bool) ? !(bool)value : false;
        }
    }
}
