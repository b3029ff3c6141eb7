using System;

namespace RalroNex.Services.Utils
{
    public static class FileSizeFormatter
    {
        private static readonly string[] SizeSuffixes = { "bytes", "KB", "MB", "GB", "TB", "PB", "EB" };

        /// <summary>
        /// A byte count in the largest unit of 1024 that keeps the value at 1 or more, with the
        /// given number of decimals. For example, 1572864 with 1 decimal gives "1.5 MB" and 0 gives
        /// "0.0 bytes".
        /// </summary>
        public static string SizeSuffix(long value, int decimalPlaces = 1)
        {
            if (decimalPlaces < 0)
            {
                decimalPlaces = 0;
            }
            if (value < 0)
            {
                return "-" + SizeSuffix(value == long.MinValue ? long.MaxValue : -value, decimalPlaces);
            }

            int mag = 0;
            decimal adjustedSize = value;
            while (adjustedSize >= 1024 && mag < SizeSuffixes.Length - 1)
            {
                adjustedSize /= 1024;
                mag++;
            }
            // Rounding can reach 1024, for example 1023.96 KB with 1 decimal; that moves up a unit.
            if (Math.Round(adjustedSize, decimalPlaces) >= 1024 && mag < SizeSuffixes.Length - 1)
            {
                adjustedSize /= 1024;
                mag++;
            }

            return string.Format("{0:N" + decimalPlaces + "} {1}", adjustedSize, SizeSuffixes[mag]);
        }
    }
}
