using System;

namespace RalroNex.Services.Utils
{
    /// <summary>
    /// One NMEA (GGA) string with the time it was received.
    /// </summary>
    public class TimeGgaData
    {
        public DateTime TimeStamp { get; set; }

        public string GgaMessage { get; set; }

        public TimeGgaData(DateTime timeStamp, string ggaMessage)
        {
            TimeStamp = timeStamp;
            GgaMessage = ggaMessage;
        }
    }
}
