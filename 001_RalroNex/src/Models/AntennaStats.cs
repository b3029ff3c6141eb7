using System;

namespace RalroNex.Models
{
    /// <summary>
    /// Per-slot snapshot of one antenna.
    /// </summary>
    public class AntennaStats
    {
        public UInt32 AntennaId { get; set; }                    // ID of antenna
        public Int32 Slot { get; set; }                        // Slot No
        /// <summary>
        /// Free text, e.g. Normal, Disconnected or Finished.
        /// </summary>
        public string Mode { get; set; }                      // ie Normal/Disconnected/Finished(after completeing/stopping Drive/Pass mode
        public float Temperature { get; set; }                 // Temp of Antenna
    }
}
