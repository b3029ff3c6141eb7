/*
 * Holds one trace: a copy of the first numberOfSamples raw values with their minimum and maximum,
 * plus filtered and monochrome arrays of the same length that start zeroed, with FilterVersion 0.
 */
using System;

namespace RalroNex.Models
{
    public class Trace
    {
        public uint TraceNumber { get; set; } = default;

        public byte[] FilteredMonochromeSamples { get; set; } = default;

        public int[] FilteredSamples { get; set; } = default;

        public int Maxvalue { get; set; } = default;

        public int Minvalue { get; set; } = default;

        public int[] Samples { get; set; } = default;

        public int FilterVersion { get; set; } = default;

        public Trace(uint traceNumber, int[] samples, uint numberOfSamples)
        {
            TraceNumber = traceNumber;
            Samples = new int[numberOfSamples];
            FilteredSamples = new int[numberOfSamples];
            FilteredMonochromeSamples = new byte[numberOfSamples];
            // These start at the opposite extremes so the first sample sets both. With zero
            // samples they stay there: Maxvalue Int32.MinValue and Minvalue Int32.MaxValue.
            Maxvalue = Int32.MinValue;
            Minvalue = Int32.MaxValue;
            FilterVersion = 0;
            // samples must hold at least numberOfSamples values, and any extra values are ignored;
            // e.g. {3, -2, 7} gives Maxvalue 7 and Minvalue -2.
            for (int i = 0; i < numberOfSamples; i++)
            {
                Maxvalue = (samples[i] > Maxvalue) ? samples[i] : Maxvalue;
                Minvalue = (samples[i] < Minvalue) ? samples[i] : Minvalue;
                Samples[i] = samples[i];
            }
        }
    }
}
