using System;

namespace RalroNex.Models
{
    public class AntennaProperties
    {
        /// <summary>
        /// Identifies the unit to radio parts as well as to this app.
        /// </summary>
        public UInt32 MonitorId { get; set; }                    // Unique Identifier (also used by radio parts)
        public UInt32 AntennaId { get; set; }                    // ID of this specific Antenna
        public UInt32 Model { get; set; }                        // Antenna Model Id
        public UInt32 Type { get; set; }                         // Antenna Type
        /// <summary>
        /// Holds the MCU software version; UsaMcu, UsaFpga and Fpga are the matching version
        /// fields.
        /// </summary>
        public UInt32 Mcu { get; set; }                          // Version of Meas. Ctrl Unit SW() 
        public UInt32 UsaFpga { get; set; }
        public UInt32 UsaMcu { get; set; }
        public UInt32 Fpga { get; set; }
        public UInt32 Permission { get; set; }
        public UInt32 SdCardEnable { get; set; }
        public UInt32 TrigType { get; set; }
        public char TrigDir { get; set; }
        public Int32 TrigCondition { get; set; }
        public Double WheelCalibr { get; set; }
        public Double DistInterval { get; set; }                 // Distance interval
        public float TimeInterval { get; set; }
        public UInt32 AntennaSeparation { get; set; }            // Distance between the electronics and the antennas [m]
        public UInt32 DelayAdjValue { get; set; }
        public UInt32 UsaNsamples { get; set; }
        /// <summary>
        /// Example: 2048000 means 2.048 MHz.
        /// </summary>
        public UInt32 Reprate { get; set; }                      // Number of radar pulses per second. It is given in Hz. Eg 2048000 Hz = 2.048 MHz. [measured in chucks per second]
        public UInt32 ReprateDiv { get; set; }                   // Reference for re-polling
        public UInt32 McuFreq { get; set; }
        public UInt32 AdcFreq { get; set; }
        public UInt32 ZeroLevel { get; set; }
        public UInt32 SignalPosition { get; set; }
        public UInt32 ClippedSamples { get; set; }
        public UInt32 Runs { get; set; }
        public UInt32 AutoStack { get; set; }
        public UInt32 NStacks { get; set; }
        public UInt32 FileSamples { get; set; }
        public AntennaProperties()
        {
        }
        // Needed for changing one annotation property for one marker
        public AntennaProperties Copy()
        {
            // Every property is a value type, so this shallow clone gives a fully independent
            // copy.
            return (AntennaProperties) this.MemberwiseClone();
        }
    }
}
