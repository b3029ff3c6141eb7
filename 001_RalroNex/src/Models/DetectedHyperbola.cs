/*
 * A detected hyperbola position on the trace (X) and sample (Y) axes with a confidence score, plus
 * distance helpers.
 */
using System;

namespace RalroNex.Models
{
    public class DetectedHyperbola
    {
        public int X { get; set; }
        public int Y { get; set; }
        public float Confidence { get; set; }

        public DetectedHyperbola(int x, int y, float confidence)
        {
            X = x;
            Y = y;
            Confidence = confidence;
        }
        /// <summary>
        /// String representation of this instance for debugging purposes.
        /// </summary>
        /// <returns>String representation of this instance.</returns>
        public override string ToString()
        {
            return X.ToString() + " " + Y.ToString() + " " + Confidence.ToString();
        }

        // https://www.ryadel.com/en/calculate-calculate-distance-between-two-points-c-sharp-how-to/
        public double DistanceTo(DetectedHyperbola hyp)
        {
            // This is the Euclidean distance on integer coordinates; (3,4) measured from (0,0)
            // gives 5.
            return Math.Sqrt((X - hyp.X) * (X - hyp.X) + (Y - hyp.Y) * (Y - hyp.Y));
        }

        public double DistanceTo(Marker mark)
        {
            // X is compared with the marker's Trace and Y with its Sample, so both are measured in
            // trace/sample units.
            return Math.Sqrt((X - mark.Trace) * (X - mark.Trace) + (Y - mark.Sample) * (Y - mark.Sample));
        }
    }
}
