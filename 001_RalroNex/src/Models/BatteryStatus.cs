/*
 * Holds the readings for one battery slot and renders them as display text. Unknown readings are
 * marked with int.MinValue or float.MinValue, which ClearValues sets and ToString shows as "--".
 * ToString returns early for an unavailable slot, an empty slot or a non-smart battery. Only smart
 * batteries get full details, with extra fields in developers mode. CopyValues copies every field
 * from another instance.
 */
using System;
using System.Text;
using RalroNex.Services.Utils;

namespace RalroNex.Models
{
    public class BatteryStatus
    {
        public int BatteryIndex { get; set; }       // 0 based index in Antenna slot
        public bool SlotAvailable { get; set; }     // avalable or not - usually depends on antenna
        public bool BatteryInserted { get; set; }   // battery inserted or not
        public bool SmartBattery { get; set; }      // smart battery or not
        public int PercentLeft { get; set; }        // percent left - 0 to 100
        public float BatteryVoltage { get; set; }    // voltage  6.7
        public float BatteryCurrent { get; set; }    // current 10.0
        public float RemainingCapacity { get; set; } // amp/h   185.00
        public float AverageTimeToEmpty { get; set; }// minutes 315.00
        public float Temperature { get; set; }       // tenths of Kelvin, eg 2888
        public int CycleCount { get; set; }          // 74
        public int SerialNumber { get; set; }        // 138
        public float DesignCapacity { get; set; }    // 222.00
        public float DesignVoltage { get; set; }     // 19.0
        public DateTime LastUpdated { get; set; }

        /// <summary>
        /// The index is set first; ClearValues then puts every reading at its unknown sentinel.
        /// </summary>
        public BatteryStatus(int batteryIndex)
        {
            BatteryIndex = batteryIndex;
            ClearValues();
        }

        public void ClearValues()
        {
            SlotAvailable = false;
            BatteryInserted = false;
            SmartBattery = false;
            // MinValue means "no reading" here, and ToString compares against exactly these
            // sentinels.
            PercentLeft = int.MinValue;
            BatteryVoltage = float.MinValue;
            BatteryCurrent = float.MinValue;
            RemainingCapacity = float.MinValue;
            AverageTimeToEmpty = float.MinValue;
            Temperature = float.MinValue;
            CycleCount = int.MinValue;
            SerialNumber = int.MinValue;
            DesignCapacity = float.MinValue;
            DesignVoltage = float.MinValue;
            // Zero ticks means the battery has never been updated.
            LastUpdated = new DateTime(0);
        }

        public override string ToString()
        {
            // Temperature arrives in tenths of Kelvin, so it is divided by 10 before this offset
            // is subtracted.
            const float Kelvin = 273.15f;
            StringBuilder sb = new StringBuilder();
            
            // A 1-based slot number appears only for smart batteries; index 0 shows "Slot 1".
            sb.AppendLine("== Battery " + (SmartBattery? "Slot " + (BatteryIndex + 1): "") + " ==");
            // The checks run in order: slot availability, then insertion, then smart battery. The
            // first that fails decides the output.
            if (!SlotAvailable)
            {
                sb.AppendLine("Slot not available");
                sb.AppendLine("Updated: " + Helpers.ToLocalTimeString(LastUpdated));
                return sb.ToString();
            }

            if (!BatteryInserted)
            {
                sb.AppendLine("No battery inserted");
                sb.AppendLine("Updated: " + Helpers.ToLocalTimeString(LastUpdated));
                return sb.ToString();
            }

            if (!SmartBattery)
            {
                // A non-smart battery shows only its voltage, formatted straight from the field.
                sb.AppendLine("Voltage: " + BatteryVoltage.ToString("0.0") + " V");
                // Append, not AppendLine, leaves no trailing newline here and in the smart branch.
                // The two earlier branches do end with one.
                sb.Append("Updated: " + Helpers.ToLocalTimeString(LastUpdated));
                return sb.ToString();
            }

            var voltageString = BatteryVoltage == float.MinValue ? "--" : BatteryVoltage.ToString("0.0");
            var currentString = BatteryCurrent == float.MinValue ? "--" : BatteryCurrent.ToString("0.0");
            var remCapacityString = RemainingCapacity == float.MinValue ? "--" : RemainingCapacity.ToString("0.0");
            var avgTimeString = AverageTimeToEmpty == float.MinValue ? "--" : AverageTimeToEmpty.ToString("0.0");
            // Example: 2888 gives 288.8 K, minus 273.15, about 15.65, shown as "15.7".
            var tempString = Temperature == float.MinValue ? "--" : (Temperature/10d - Kelvin).ToString("0.0");

            // Developers mode packs more values per line and adds cycle count, serial number and
            // design values.
            if (Globals.DevelopersMode)
            {
                var cycleCountString = CycleCount == int.MinValue ? "--" : CycleCount.ToString("0");
                var serialString = SerialNumber == int.MinValue ? "--" : SerialNumber.ToString("0");
                var designCapacityString = DesignCapacity == float.MinValue ? "--" : DesignCapacity.ToString("0.0");
                var designVoltageString = DesignVoltage == float.MinValue ? "--" : DesignVoltage.ToString("0.0");

                sb.AppendLine("Voltage: " + voltageString + " V, Current: " + currentString + " A");
                sb.AppendLine("Rem.Capacity: " + remCapacityString + " AmpH, Avg.ToEmpty: " + avgTimeString + " minutes");
                sb.AppendLine("Temp: " + tempString + " Celsius, CycleCount: " + cycleCountString);
                sb.AppendLine("Serial: " + serialString + ", DesignCapacity: " + designCapacityString + " AmpH");
                sb.AppendLine("DesignVoltage: " + designVoltageString + " V");
            }
            else
            {
                sb.AppendLine("Voltage: " + voltageString + " V");
                sb.AppendLine("Current: " + currentString + " A");
                sb.AppendLine("Remaining Capacity: " + remCapacityString + " AmpH");
                sb.AppendLine("Average To Empty: " + avgTimeString + " minutes");
                sb.AppendLine("Temp: " + tempString + " Celsius");
            }
            sb.Append("Updated: " + Helpers.ToLocalTimeString(LastUpdated));
            return sb.ToString();
        }

        /// <summary>
        /// BatteryIndex is copied too, so the target takes on the source's slot index.
        /// </summary>
        public void CopyValues(BatteryStatus batteryStatus)
        {
            BatteryIndex = batteryStatus.BatteryIndex;
            SlotAvailable = batteryStatus.SlotAvailable;
            BatteryInserted = batteryStatus.BatteryInserted;
            SmartBattery = batteryStatus.SmartBattery;
            PercentLeft = batteryStatus.PercentLeft;
            BatteryVoltage = batteryStatus.BatteryVoltage;
            BatteryCurrent = batteryStatus.BatteryCurrent;
            RemainingCapacity = batteryStatus.RemainingCapacity;
            AverageTimeToEmpty = batteryStatus.AverageTimeToEmpty;
            Temperature = batteryStatus.Temperature;
            CycleCount = batteryStatus.CycleCount;
            SerialNumber = batteryStatus.SerialNumber;
            DesignCapacity = batteryStatus.DesignCapacity;
            DesignVoltage = batteryStatus.DesignVoltage;
            LastUpdated = batteryStatus.LastUpdated;
        }
    }
}
