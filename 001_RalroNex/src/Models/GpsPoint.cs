/*
 * A GPS coordinate implementing IGpsPoint, with optional elevation and accuracy. The subclass adds
 * a timestamp and a fix level.
 */
using RalroNex.Interfaces;

namespace RalroNex.Models
{
    public class GpsPoint : IGpsPoint
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double? Elevation { get; set; }
        public double? Accuracy { get; set; }
    }
    public class GpsPointWithTime : GpsPoint
    {
        public long Timestamp { get; set; }
        public int FixLevel { get; set; }
    }
}
