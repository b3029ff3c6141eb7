/*
 * Multiplies each sample from startOffset onward by a factor that rises linearly from 1 to 1 +
 * gain at the last sample, clamped to the int range; for example, gain 2 over five samples gives
 * factors 1, 1.5, 2, 2.5 and 3.
 */
namespace RalroNex.Services.Filters
{
    public class LinearGain : IFilter
    {
        public void Filter(ref int[] samples, double gain, int startOffset = 0)
        {
            var interval = gain / (samples.Length - (startOffset + 1));
            double factor = 0;
            for (var i = startOffset; i < samples.Length; i++)
            {
                var v1 = (double)samples[i];
                factor = (i - startOffset) * interval + 1;
                v1 *= factor;
                samples[i] = (int)(v1 > int.MaxValue ? int.MaxValue : v1 < int.MinValue ? int.MinValue : v1);
            }
        }

    }
}
