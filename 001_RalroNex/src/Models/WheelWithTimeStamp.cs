/*
 * Pairs a wheel position reading with its timestamp, in the same shape as TraceWithTimeStamp.
 */
namespace RalroNex.Models
{
    public class WheelWithTimeStamp
    {
        public long Timestamp { get; set; }
        public int WheelPosition { get; set; }
        public WheelWithTimeStamp(long timeStamp, int wheelPosition)
        {
            Timestamp = timeStamp;
            WheelPosition = wheelPosition;
        }
    }
}
