/*
 * One parsed row of a cor file: trace number, UTC time, latitude and longitude with their unit
 * strings, height and fix level.
 */
using System;

namespace RalroNex.Models
{
    public class CorFileItem
    {
        public int TraceNo { get; set; }
        public DateTime TraceTime { get; set; }
        public Double Latitude { get; set; }
        public Double Longitude { get; set; }
        public Double Height { get; set; }
        public int FixLevel { get; set; }
        public string LatUnit { get; set; }
        public string LongUnit { get; set; }
    }
}
