/*
 * Rewrites the position in an NMEA sentence so it refers to a point offset from the GPS antenna,
 * then recomputes the checksum. UpdateNmea takes the heading from the previous fix to the current
 * one. It shifts the current fix sideways and along that heading with GetPointByDistanceAndHeading
 * on a sphere of radius EarthRadius, then writes the new latitude and longitude fields.
 */
using RalroNex.Models;
using System;
using System.Linq;

namespace RalroNex.Utils
{
    public static class PositioningUtilities
    {
        public static readonly double EarthRadius = 6_378_100; //Earth radius is about 6,378.1km 

        /// <summary>
        /// XORs every character after the first '$' up to the '*' (or the end of the string) and
        /// returns two uppercase hex digits. With no '$', IndexOf returns -1 and the XOR starts at
        /// index 0.
        /// </summary>
        public static string CalculateNmeaChecksum(string sentence)
        {
            var checksum = Convert.ToByte(sentence[sentence.IndexOf('$') + 1]);

            var indexOfAsterisk = sentence.IndexOf('*');
            indexOfAsterisk = indexOfAsterisk == -1 ? sentence.Length : indexOfAsterisk;

            for (int i = sentence.IndexOf('$') + 2; i < indexOfAsterisk; ++i)
            {
                checksum ^= Convert.ToByte(sentence[i]);
            }

            return checksum.ToString("X2");
        }

        public static double BearingInRadians(double pt1Latitude, double pt1Longitude, double pt2Latitude, double pt2Longitude)
        {
            // Inputs are in radians; x and y feed Atan2 to give the initial great-circle bearing
            // from point 1 to point 2.
            var x = Math.Cos(pt1Latitude) * Math.Sin(pt2Latitude) - Math.Sin(pt1Latitude) * Math.Cos(pt2Latitude) * Math.Cos(pt2Longitude - pt1Longitude);
            var y = Math.Atan2(Math.Sin(pt2Longitude - pt1Longitude) * Math.Cos(pt2Latitude), x);
            // The modulo brings the angle into [0, 2π), and adding π then puts the returned value
            // in [π, 3π).
            var bearing = (y + 2 * Math.PI) % (2 * Math.PI) + Math.PI;
            return bearing;
        }

        public static double BearingInDegrees(double pt1Latitude, double pt1Longitude, double pt2Latitude, double pt2Longitude)
        {
            return BearingInRadians(pt1Latitude, pt1Longitude, pt2Latitude, pt2Longitude).ToDegrees();
        }

        public static string UpdateNmea(string nmeaString, PositionData p1, PositionData p2, Geometry gpsOffset)
        {
            var bearingDeg = BearingInDegrees(Extensions.ToRadians(p1.Latitude), Extensions.ToRadians(p1.Longitude), Extensions.ToRadians(p2.Latitude), Extensions.ToRadians(p2.Longitude));

            var res = new Tuple<double, double>(p2.Latitude, p2.Longitude);
            // Offsets under 0.01 are skipped. XPos moves the point perpendicular to the heading
            // and YPos moves it along the heading, both with the sign reversed.
            if (Math.Abs(gpsOffset.XPos) > 0.01)
            {
                res = GetPointByDistanceAndHeading(res.Item1, res.Item2, bearingDeg + 90, -gpsOffset.XPos);
            }
            if (Math.Abs(gpsOffset.YPos) > 0.01)
            {
                res = GetPointByDistanceAndHeading(res.Item1, res.Item2, bearingDeg, -gpsOffset.YPos);
            }

            // Comma-split fields 2 and 4 are replaced with the new latitude and longitude, and all
            // other fields are kept.
            var nmeaParts = nmeaString.Split(new char[] { ',' });
            GeoAngle newLatPos = GeoAngle.FromDouble(res.Item1);
            GeoAngle newLonPos = GeoAngle.FromDouble(res.Item2);

            nmeaParts[2] = newLatPos.ToString(true);
            nmeaParts[4] = newLonPos.ToString(false);



            // The last comma field is dropped, the rest are rejoined, and '*' plus the checksum of
            // that body is appended.
            var sentenceBody = string.Join(",", nmeaParts.Take(nmeaParts.Length - 1));
            return sentenceBody + '*' + CalculateNmeaChecksum(sentenceBody);
        }

        /// <summary>
        /// Calculates the end-point from a given source at a given range (meters) and bearing (degrees). This methods uses simple geometry equations to calculate the end-point.
        /// </summary>
        /// <param name="fmLat">Source latitude in degrees</param>
        /// <param name="fmLon">Source longitude in degrees</param>
        /// <param name="heading">Heading in degrees</param>
        /// <param name="distanceM">Distance in meters</param>
        /// <returns>Tuple(lat, lon) in degrees</returns>
        public static Tuple<double, double> GetPointByDistanceAndHeading(double fmLat, double fmLon, double heading, double distanceM)
        {
            var headingRad = Extensions.ToRadians(heading);
            var lat1 = Extensions.ToRadians(fmLat);
            var lon1 = Extensions.ToRadians(fmLon);

            // This is the angular distance on the sphere. A negative distance moves opposite to
            // the heading.
            var distR = distanceM / EarthRadius; /* Earth Radius in Meters */

            var lat2 = Math.Asin(Math.Sin(lat1) * Math.Cos(distR) + Math.Cos(lat1) * Math.Sin(distR) * Math.Cos(headingRad));
            var lon2 = lon1 + Math.Atan2(Math.Sin(headingRad) * Math.Sin(distR) * Math.Cos(lat1), Math.Cos(distR) - Math.Sin(lat1) * Math.Sin(lat2));

            return new Tuple<double, double>(Extensions.ToDegrees(lat2), Extensions.ToDegrees(lon2));
        }
    }
}
