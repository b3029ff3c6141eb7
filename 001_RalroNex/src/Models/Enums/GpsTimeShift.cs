#nullable enable

namespace RalroNex.Models.Enums
{
    /// <summary>
    /// GpsTimeShift enum. Timestamps gathered from the OBNEVAN units clock might be
    /// unreliable and the "nearest onesecond" feature has issues.
    /// This enumeration indicates the extent of compromisation of the timestamps.
    /// </summary>
    public enum GpsTimeShift
    {
        /// <summary>
        /// The timestamps can be trusted.
        /// </summary>
        None = 0,
        /// <summary>
        /// The timestamp refers to the start of the scan,
        /// the start becomes synchronized with the nearest onesecond strobe from the gps.
        /// </summary>
        BufferStart = 1,
        /// <summary>
        /// The nearby onesecond stobe marks. The strobe is one sec later than the timestamp recived from the GPS.
        /// </summary>
        OneSecondFix = 2
    }
}
