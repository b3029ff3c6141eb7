using System;
using System.Globalization;

namespace RalroNex.Utils
{
    /// <summary>
    /// An angle in decimal degrees written as an NMEA coordinate field: ddmm.mmmmmm for a
    /// latitude, dddmm.mmmmmm for a longitude. The sign goes in the hemisphere field, not here.
    /// </summary>
    public class GeoAngle
    {
        private double _degrees;

        public static GeoAngle FromDouble(double degrees)
        {
            return new GeoAngle { _degrees = degrees };
        }

        public string ToString(bool isLatitude)
        {
            var abs = Math.Abs(_degrees);
            var whole = (int)Math.Floor(abs);
            var minutes = (abs - whole) * 60.0;
            return whole.ToString(isLatitude ? "00" : "000", CultureInfo.InvariantCulture) +
                   minutes.ToString("00.000000", CultureInfo.InvariantCulture);
        }
    }
}
