using System;

namespace RalroNex.Models
{
    public class GnssStatus
    {
        public PositionData PositionDataValue { get; set; }
        public DateTime LastUpdated { get; set; }

        /// <summary>
        /// PositionDataValue must be set, otherwise this throws.
        /// </summary>
        public override string ToString()
        {
            string ret = "";
            // Despite its name, this is just a line feed.
            string CRLF = "\n";
            string CommaSep = ", ";
            ret += "Latitude: " + PositionDataValue.Latitude.ToString("0.0000000") + CommaSep;
            ret += "Longitude: " + PositionDataValue.Longitude.ToString("0.0000000") + CRLF;
            ret += "Fix Level: " + PositionDataValue.Fix + CRLF;
            ret += "Timestamp: " + PositionDataValue.Timestamp + CRLF;
            ret += "LastUpdated: " + LastUpdated + CRLF;
            return ret;
        }
    }
}
