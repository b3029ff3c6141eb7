/*
 * Converts a MarkerShapeType to a single-character icon-font glyph string and back again. Both
 * directions share the glyph constants, so each of the five named shapes round-trips. Any other
 * value gets the fallback glyph or null.
 */
#nullable enable

using System;
using RalroNex.Models.Enums;
using Xamarin.Forms;

namespace RalroNex.Converters
{
    public class MarkerShapeTypeToFontConverter : IValueConverter
    {
        /// <summary>
        /// Private-use Unicode code points in the icon font. UNDEFINED is produced by Convert, but
        /// ConvertBack does not map it back to a shape.
        /// </summary>
        private const string UNDEFINED = "\ue70a";
        private const string TRIANGLE = "\ue709";
        private const string SQUARE = "\ue706";
        private const string CIRCLE = "\ue718";
        private const string DISK = "\ue710";
        private const string PLUS = "\ue708";

        public object Convert(
            object? value,
            Type targetType,
            object parameter,
            System.Globalization.CultureInfo culture)
        {
            // The exact type check rejects null, boxed ints and other enum types, and returns null
            // for them instead of throwing on the cast below.
            if (value == null || value.GetType() != typeof(MarkerShapeType))
            {
                return null;
            }

            switch ((MarkerShapeType)value)
            {
                case MarkerShapeType.SQUARE:
                    return SQUARE;

                case MarkerShapeType.CIRCLE:
                    return CIRCLE;

                case MarkerShapeType.DISK:
                    return DISK;

                case MarkerShapeType.PLUS:
                    return PLUS;

                case MarkerShapeType.TRIANGLE:
                    return TRIANGLE;

                // Reached by numbers outside the five named members, such as (MarkerShapeType)7.
                default:
                    return UNDEFINED;
            }
        }

        public object ConvertBack(
            object value,
            Type targetType,
            object parameter,
            System.Globalization.CultureInfo culture)
        {
            // The value must be a string or null, because other types throw on the cast. Null,
            // unknown glyphs and the UNDEFINED glyph all fall to default and give null.
            switch ((string)value)
            {
                case SQUARE:
                    return MarkerShapeType.SQUARE;

                case CIRCLE:
                    return MarkerShapeType.CIRCLE;

                case DISK:
                    return MarkerShapeType.DISK;

                case PLUS:
                    return MarkerShapeType.PLUS;

                case TRIANGLE:
                    return MarkerShapeType.TRIANGLE;

                default:
                    return null;
            }
        }
    }
}
