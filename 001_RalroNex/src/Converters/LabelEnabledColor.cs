/*
 * Maps a bound bool to a label colour: true gives white, and false, null or non-bool values give a
 * partly transparent colour.
 */
#nullable enable

using System;
using Xamarin.Forms;

namespace RalroNex.Converters
{
    public class LabelEnabledColor : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return (value is bool b && b) ? Color.White : Color.FromHex("#55ffffff");
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // One-way only: ConvertBack always returns null.
            return null;
        }
    }
}
