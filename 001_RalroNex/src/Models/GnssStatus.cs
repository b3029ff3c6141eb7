/*
 * Holds the last known GNSS position with its update time. ToString formats these as multi-line
 * text.
 */
using System;

namespace RalroNex.Models
{
    public class GnssStatus
    {
        public PositionData PositionDataValue { get; set; }
        public DateTime LastUpdated { get; set; }

        public override string ToString()
        {
            string ret = "";
            // This is just a line feed.
            string lineFeed = "\n";
            string CommaSep = ", ";
            // PositionDataValue must be set, or these lines throw a NullReferenceException.
            // Latitude and longitude share a line at seven decimals.
            ret += "Latitude: " + PositionDataValue.Latitude.ToString("0.0000000") + CommaSep;
            ret += "Longitude: " + PositionDataValue.Longitude.ToString("0.0000000") + lineFeed;
            ret += "Fix Level: " + PositionDataValue.Fix + lineFeed;
            ret += "Timestamp: " + PositionDataValue.Timestamp + lineFeed;
            ret += "LastUpdated: " + LastUpdated + lineFeed;
            return ret;
        }
    }
}
