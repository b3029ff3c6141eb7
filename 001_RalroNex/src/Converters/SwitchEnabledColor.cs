/*
 * Maps a bound bool to a switch colour: true gives white, and anything else gives a dim, partly
 * transparent colour.
 */
#nullable enable

using System;
using Xamarin.Forms;

namespace RalroNex.Converters
{
    public class SwitchEnabledColor : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return (value is bool b && b) ? Color.White : Color.FromHex("#22555555");
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // One-way only: ConvertBack always returns null.
            return null;
        }
    }
}
