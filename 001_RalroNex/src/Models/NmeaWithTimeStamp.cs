/*
 * Pairs a timestamp with its own copy of a PositionData, so later changes to the source object do
 * not alter the stored sample.
 */
using System;
using RalroNex.Utils;

namespace RalroNex.Models
{
    public class NmeaWithTimeStamp
    {
        public Int64 Timestamp { get; set; }
        public PositionData NMEAData { get; set; }
        public NmeaWithTimeStamp(Int64 timeStamp, PositionData position)
        {
            Timestamp = timeStamp;
            NMEAData = PositionData.CopyPosition(position);
        }
    }
}
