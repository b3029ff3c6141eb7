#nullable enable

namespace RalroNex.Models
{
    /// <summary>
    /// see ObnevanApiReadBattery
    /// </summary>
    public enum BatteryStatusType
    {
        BatteryVoltage,     //mV
        BatteryCurrent,     //mA
        RemainingCapacity,  //mAh
        AverageTimeToEmpty, //min
        /// <summary>
        /// Temperature is in tenths of a kelvin, so 2981 means 298.1 K.
        /// </summary>
        Temperature,        //0.1K
        CycleCount,         //per minute
        /// <summary>
        /// Raw values are read by slot, in this order.
        /// </summary>
        SerialNumber,
        DesignCapacity,     //mAh
        DesignVoltage       //mV
    }
}
