/*
 * Computes the points of a hyperbola centred on a given trace and sample, one point per trace over
 * a symmetric range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalroNex.Models;

namespace RalroNex.Models
{
    public class HyperbolaCurve
    //Represents a Hyperbola Curve
    {
        public static List<HyperbolaPoint> CalculateHyperbolaCurve (int midSample,
                                       int midTrace,
                                       int zeroLevelOffset,
                                       float traceInterval,
                                       float frequency,
                                       float velocity,
                                       int numberOfPoints)
        {
            // An even count is raised by one so midTrace sits in the middle; 10 becomes 11,
            // covering midTrace-5 to midTrace+5.
            var actualNumberOfPoints = (numberOfPoints % 2) == 0 ? numberOfPoints + 1 : numberOfPoints; //ensure it is odd

            IEnumerable<int> traceRange = Enumerable.Repeat(midTrace, actualNumberOfPoints).Select(
                (item, index) => item - (actualNumberOfPoints / 2) + index);

            // The coefficient is (2·traceInterval·frequency/velocity)², which turns a squared
            // trace offset into squared samples.
            double coefficient = Math.Pow(2 * traceInterval * frequency / velocity, 2);

            return traceRange.Select(trace =>
                        {
                            // Example with coefficient 1, midSample 110 and zeroLevelOffset 10: an
                            // offset of 30 gives sqrt(900+10000)+10, about 114.4, rounded to 114.
                            // At the apex the result is midSample when midSample ≥
                            // zeroLevelOffset.
                            int sample = (int)Math.Round(Math.Sqrt(coefficient * Math.Pow(trace - midTrace, 2) + Math.Pow(midSample - zeroLevelOffset, 2)) + zeroLevelOffset);
                            return new HyperbolaPoint() { Sample = sample, Trace = trace };
                        }).ToList();
        }

    }

    // during processing we need trace/sample - for saving we want trace/timestamp
    public class HyperbolaPoint
    {
        public int Sample { get; set; }
        public int Trace { get; set; }
    }
}
