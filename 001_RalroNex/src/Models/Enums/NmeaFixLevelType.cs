/*
 * Negative values are app-side states such as not connected or no data. Zero to eight follow the
 * NMEA GGA fix-quality field, and TotalStation sits at nine.
 */
#nullable enable

namespace RalroNex.Models.Enums
{
    public enum NmeaFixLevelType
    {
        NotConnected = -5,
        NoData = -4,
        RefreshRequired = -3,
        NotInUse = -2,
        Undefined = -1,

        Invalid = 0,
        GPSFix = 1,
        DGPSFix = 2,
        PPSFix = 3,
        RTKFix = 4,
        FloatRTKFix = 5,
        DeadReckoning = 6,
        ManualInputMode = 7,
        SimulationMode = 8,
        TotalStation = 9,
    }
}
