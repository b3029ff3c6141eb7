namespace RalroNex.Services.Filters
{
    /// <summary>
    /// Remove background noice.
    /// </summary>
    public class BackgroundRemoval : IFilter
    {
        /// <summary>
        /// Background noice.
        /// </summary>
        private long[] _sum;

        /// <summary>
        /// Number of traces averaged.
        /// </summary>
        private int _count;

        /// <summary>
        /// Filter the samples, removing background.
        /// </summary>
        /// <param name="samples">The input and processed samples.</param>
        public void Filter(ref int[] samples)
        {
            // The running sum is rebuilt whenever the trace length changes. A mix of lengths would
            // otherwise index past the old array or average unrelated sample positions. After a
            // reset the first trace is averaged only with itself.
            if (_sum == null || _sum.Length != samples.Length)
            {
                _sum = new long[samples.Length];
                _count = 0;
            }

            // The count is raised before dividing, so the first trace divides by 1 and never by
            // zero.
            _count++;
            for (int ii = 0; ii < samples.Length; ii++)
            {
                _sum[ii] += samples[ii];
                // Each output is the current sample minus the mean of every trace seen so far at
                // that position, this one included. For example, traces 10 then 20 give sum 30 and
                // count 2, so the mean is 15 and the output is 5. Long division truncates toward
                // zero, so a mean of 7.5 becomes 7.
                long x  = (samples[ii] - _sum[ii] / _count);
                // The result is clamped to the int range before the narrowing cast, so extreme
                // values saturate instead of wrapping.
                samples[ii] = (int)((x > (int.MaxValue))?int.MaxValue: (x < (int.MinValue)) ? int.MinValue : x);
            }
        }

        /// <summary>
        /// Filter the samples, removing background.
        /// </summary>
        /// <param name="samples">The input and processed samples.</param>
        /// <param name="avg">The average noice to remove.</param>
        public void Filter(ref int[] samples, long[] avg)
        {
            // A null trace or null average leaves the samples untouched rather than throwing.
            if (samples == null || avg == null)
            {
                return;
            }

            // The average must hold at least as many entries as there are samples. It is read at
            // the same index without a length check.
            for (int ii = 0; ii < samples.Length; ii++)
            {
                // The subtraction is done in long, so int.MinValue minus a large average cannot
                // overflow before the clamp.
                long x = (samples[ii] - avg[ii]);
                samples[ii] = (int)((x > (int.MaxValue)) ? int.MaxValue : (x < (int.MinValue)) ? int.MinValue : x);
            }
        }
    }
}
