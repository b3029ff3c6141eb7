/*
 * Lists fix quality levels as explicit integers from zero to eight.
 */
namespace RalroNex
{
    //  ReSharper disable InconsistentNaming
    public enum NmeaFixLevelType
    {
        /// <summary>
        /// Zero, the enum's default value, is Invalid.
        /// </summary>
        Invalid = 0,
        GPSFix = 1,
        DGPSFix = 2,
        PPSFix = 3,
        RTKFix = 4,
        FloatRTKFix = 5,
        DeadReckoning = 6,
        ManualInputMode = 7,
        SimulationMode = 8
    }
}
