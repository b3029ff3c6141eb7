/*
 * Converts DateTime values to and from fixed text layouts: local display strings, UTC strings
 * ending in "Z", and a compact name-safe form. Each formatter works independently and needs no
 * setup. Both parsers read fixed character offsets rather than using format-based parsing, so
 * input must match the expected layout exactly.
 */
using System;

namespace RalroNex.Utils
{
    public static class DateTimeUtilities
    {
        /// <summary>
        /// Converts to local time first, so a UTC value is shifted by the machine's offset before
        /// the "yyyy-MM-dd HH:mm:ss" layout is applied.
        /// </summary>
        public static String ToLocalTimeString(DateTime dateTime)
        {
            DateTime localTime = dateTime.ToLocalTime();
            return string.Format("{0:yyyy-MM-dd HH:mm:ss}", localTime);
        }

        public static String ToUtcString(DateTime dateTime)
        {
            // The "s" pattern gives "yyyy-MM-ddTHH:mm:ss", and "Z" is appended to mark UTC;
            // FromUtcString reads this layout back.
            return dateTime.ToUniversalTime().ToString("s") + "Z";
        }

        public static String ToViewFormat(DateTime dateTime)
        {
            // Same layout as the display format, but converted to UTC instead of local time.
            return dateTime.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss");
        }

        public static DateTime FromUtcString(String dateTimeUtcString)
        {
            // Dashes and colons are removed so that "yyyy-MM-ddTHH:mm:ssZ" becomes
            // "yyyyMMddTHHmmssZ" (16 characters), which puts the fields at the fixed offsets used
            // below; the "T" at offset 8 is skipped.
            dateTimeUtcString = dateTimeUtcString.Replace("-", "");
            dateTimeUtcString = dateTimeUtcString.Replace(":", "");
            if (dateTimeUtcString.Length==11)
            {
                // An 11-character input is read as "yyyyMMddTHH" with hours only; "0000" supplies
                // zero minutes and seconds.
                dateTimeUtcString += "0000";
            } 
            var year = Convert.ToInt32(dateTimeUtcString.Substring(0, 4));
            var month = Convert.ToInt32(dateTimeUtcString.Substring(4, 2));
            var day = Convert.ToInt32(dateTimeUtcString.Substring(6, 2));
            var hour = Convert.ToInt32(dateTimeUtcString.Substring(9, 2));
            var minute = Convert.ToInt32(dateTimeUtcString.Substring(11, 2));
            var sec = Convert.ToInt32(dateTimeUtcString.Substring(13, 2));
            var ms = 0;
            if (dateTimeUtcString.Length >16)
                ms = Convert.ToInt32(dateTimeUtcString.Substring(15, 2))*10;
            // The constructor used here gives DateTimeKind.Unspecified, so the "Z" suffix does not
            // make the result a UTC value.
            return new DateTime(year, month, day, hour, minute, sec, ms);
            
        }

        public static String ToDisplayFormat(DateTime dateTime)
        {
            DateTime localTime = dateTime.ToLocalTime();
            return String.Format("{0:yyyy-MM-dd HH:mm:ss}", localTime);
        }

        public static string ToFileFormatString(DateTime dateTime)
        {
            // No time-zone conversion is done; the value is written as given, with an underscore
            // at offset 8 that FromFileFormatString skips.
            return String.Format("{0:yyyyMMdd_HHmmss}", dateTime);
        }

        public static DateTime FromFileFormatString(string dateTimeFileFormat)
        {
            DateTime parsedDate;
            try
            {
                var year = Convert.ToInt32(dateTimeFileFormat.Substring(0, 4));
                var month = Convert.ToInt32(dateTimeFileFormat.Substring(4, 2));
                var day = Convert.ToInt32(dateTimeFileFormat.Substring(6, 2));
                var hour = Convert.ToInt32(dateTimeFileFormat.Substring(9, 2));
                var minute = Convert.ToInt32(dateTimeFileFormat.Substring(11, 2));
                var sec = Convert.ToInt32(dateTimeFileFormat.Substring(13, 2));
                parsedDate = new DateTime(year, month, day, hour, minute, sec);
            }
            catch (Exception)
            {
                // Any failure, including a short, null or non-numeric string or an out-of-range
                // field, yields zero ticks, which equals DateTime.MinValue.
                parsedDate = new DateTime((long)0);
            }
            return parsedDate;
        }

    }
}
