/*
 * Pairs a trace number with its timestamp, which TracePositions reads as DateTime ticks.
 */
namespace RalroNex.Models
{
    public class TraceWithTimeStamp
    {
        public long Timestamp { get; set; }
        public int TraceNumber { get; set; }
        public TraceWithTimeStamp(long timeStamp, int traceNumber)
        {
            Timestamp = timeStamp;
            TraceNumber = traceNumber;
        }
    }
}
