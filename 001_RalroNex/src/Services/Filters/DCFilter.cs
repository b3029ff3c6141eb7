using System.Linq;

namespace RalroNex.Services.Filters
{
    /// <summary>
    /// This class shifts entire trace left/right by setting the leftmost samples to zero..
    /// </summary>
    public class DCFilter
    {
        /// <summary>
        /// Sets the y-axmount of samples (averageOver) zerolevel.
        /// </summary>
        /// <param name="samples">The samples to shift.</param>
        /// <param name="averageOver">The number of last y-axis samples to use for offset.</param>
        public void Filter(ref int[] samples, int averageOver=10)
        {
            // The window is capped at the trace length so Skip never gets a negative count. An
            // empty trace still yields an empty sequence, and Average then throws
            // InvalidOperationException.
            if (averageOver > samples.Length)
            {
                averageOver = samples.Length;
            }

            // The offset is the mean of the last averageOver samples, truncated toward zero. For
            // example, a tail mean of 3.7 gives 3 and -3.7 gives -3.
            int offset = (int)samples.Skip(samples.Length - averageOver).Take(averageOver).Average();
            for (int ii = 0; ii < samples.Length; ii++)
            {
                // The offset is subtracted from every sample in long arithmetic, then clamped back to
                // int.
                long x = (long)samples[ii] - offset;
                samples[ii] = (int)(x > int.MaxValue ? int.MaxValue : (x < int.MinValue ? int.MinValue : x));
            }
        }
    }
}
