using System;

namespace RalroNex.Services.Filters
{
    /// <summary>
    /// Contrast factor.
    /// </summary>
    public class Contrast : IFilter
    {
        /// <summary>
        /// Filter the samples with a contrast factor (100% not changed).
        /// </summary>
        /// <param name="samples">The input and processed samples.</param>
        /// <param name="contrast">The contrast factor (1-500).</param>
        public void Filter(ref int[] samples, double contrast)
        {
            // The percentage is turned into a multiplier with 100 meaning unchanged. For example,
            // 1 gives 0.01, 100 gives 1.0 and 500 gives 5.0.
            contrast = contrast / 100.0;
            for (int ii = 0; ii < samples.Length; ii++)
            {
                double x = (double)samples[ii];
                x = x * contrast;
                // The product is clamped before the cast, and the cast truncates toward zero. For
                // example, 3 at 1.5 gives 4.5, which becomes 4, and -4.5 becomes -4.
                samples[ii] = (int)(x > Int32.MaxValue ? Int32.MaxValue : (x < Int32.MinValue ? Int32.MinValue : x));
            }
        }
    }
}
