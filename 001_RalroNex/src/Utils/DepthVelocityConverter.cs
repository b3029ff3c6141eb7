/*
 * Converts between a sample index, travel time, depth and propagation velocity for a transmitter
 * and receiver a fixed distance apart. GetT1T2 splits the time into a direct term across the
 * separation and a sample-count term, and the three public methods build on it.
 */
using System;
using RalroNex.Utils;

namespace RalroNex.Utils
{
    public static class DepthVelocityConverter
    {
        public static double GetTime(int sampleNr, int zeroLevel, uint samplingFrequencyMhz, uint antennaSeparation)
        {
            var (t1, t2) = GetT1T2(sampleNr, zeroLevel, samplingFrequencyMhz, antennaSeparation);
            return t1+t2;
        }

        private static (double, double) GetT1T2(int sampleNr, int zeroLevel, uint samplingFrequencyMhz, uint antennaSeparation)
        {
            var Vv = Globals.Vv;
            // T is the sample period in seconds. At 100 MHz it is 10 ns, so sample 50 with zero
            // level 10 gives n = 40 and t2 = 400 ns. Samples before the zero level make t2
            // negative.
            double T = 1.0/(samplingFrequencyMhz*1e6);
            double w = antennaSeparation/1000.0;
            double n = sampleNr - zeroLevel;
            double t1 = w/Vv;
            double t2 = n*T;
            return (t1, t2);
        }

        public static double GetDepth(int sampleNr, int zeroLevel, uint samplingFrequencyMhz, uint antennaSeparation, double Vg)
        {
            var (t1, t2) = GetT1T2(sampleNr, zeroLevel, samplingFrequencyMhz, antennaSeparation);
            double w = antennaSeparation/1000.0;
            double Vg_x_t1_plus_t2 = Vg*(t1 + t2);
            // This solves Vg*(t1+t2) = sqrt(4*depth² + w²), which is the same relation GetVelocity
            // solves for Vg. When Vg*(t1+t2) is shorter than w, the square root yields NaN.
            return Math.Sqrt((Vg_x_t1_plus_t2 * Vg_x_t1_plus_t2 - w*w) / 4);
        }

        public static double GetVelocity(int sampleNr, int zeroLevel, uint samplingFrequencyMhz, uint antennaSeparation, double depth)
        {
            var (t1, t2) = GetT1T2(sampleNr, zeroLevel, samplingFrequencyMhz, antennaSeparation);
            double w = antennaSeparation/1000.0;
            return Math.Sqrt(4*depth*depth + w*w)/(t1+t2);
        }
    }
}
