/*
 * Subtracts a running background mean from each trace in place, weighted per sample by a ramp.
 * InitBackgroundRemoval must run first: it fills a queue with copies of the first trace, builds
 * the ramp factors and seeds the mean with that trace. Each Filter call then swaps the oldest
 * queued trace for a copy of the new raw trace, updates the mean incrementally and subtracts the
 * weighted mean.
 */
using System.Collections.Generic;
using System.Linq;
using RalroNex.Models;

namespace RalroNex.Services.Filters
{
    public class RampedBackgroundRemoval : IFilter
    {
        private Queue<int[]> _backgroundRemovalQueue = new Queue<int[]>();
        private int _backgroundRemovalSampleStart = 0;
        private int _backgroundRemovalSampleEnd = 0;

        private double[] _backgroundRampFactors;
        private double[] _backgroundRemovalSampleAverage;
        private uint _nrSamples;

        public void InitBackgroundRemoval(int backgroundRemovalFilterLength, int[] backgroundRemovalRampPositions, uint nrSamples, int[] firstTrace)
        {
            _nrSamples = nrSamples;
            _backgroundRemovalQueue.Clear();
            if (_backgroundRemovalQueue.Count == 0)
            {
                _backgroundRemovalSampleStart = -1;
                _backgroundRemovalSampleEnd = -1;
                _backgroundRampFactors = null;
                //Pre-fill the queue
                for (var i = 0; i < backgroundRemovalFilterLength; i++)
                {
                    _backgroundRemovalQueue.Enqueue(firstTrace.ToArray());
                }

                _backgroundRampFactors = new double[nrSamples];
                // Entries 0 and 1 give the ramp start and end, and entry 2 is also read, so the
                // array needs at least three entries.
                _backgroundRemovalSampleStart = backgroundRemovalRampPositions[0];
                _backgroundRemovalSampleEnd = backgroundRemovalRampPositions[1];

                var voidPosition = backgroundRemovalRampPositions[2];
                for (var i = 0; i < nrSamples; i++)
                {
                    _backgroundRampFactors[i] = 0;
                    if ((i >= _backgroundRemovalSampleStart) && (i <= _backgroundRemovalSampleEnd))
                    {
                        // Linear ramp from 0 at start to 1 at end. For example, with start 10 and
                        // end 20, sample 15 gets 0.5. Start equal to end gives a step, with
                        // 1 at that sample.
                        _backgroundRampFactors[i] = _backgroundRemovalSampleEnd == _backgroundRemovalSampleStart ? 1 : ((double)(i - _backgroundRemovalSampleStart) / (_backgroundRemovalSampleEnd - _backgroundRemovalSampleStart));
                    }

                    // Samples before the ramp keep weight 0, and samples after it get full weight
                    // 1.
                    if (i > _backgroundRemovalSampleEnd)
                    {
                        _backgroundRampFactors[i] = 1;
                    }
                }
                // The end is widened to the last sample so that Filter processes everything from
                // the ramp start onward, leaving the ramp factors to do the weighting.
                _backgroundRemovalSampleEnd = (int)nrSamples - 1;
                _backgroundRemovalSampleAverage = new double[nrSamples];
                // Seeding the mean with the first trace matches a queue full of copies of it,
                // which keeps the incremental updates consistent from the first call.
                firstTrace.CopyTo(_backgroundRemovalSampleAverage, 0);
            }
        }

        public void Filter(ref Trace newTrace)
        {
            // The queue must hold at least one trace, i.e. the filter length must be positive, or
            // Dequeue throws; the new samples are copied before they are modified, so the queue
            // keeps raw values to subtract later.
            var tmpTraceBuffer = _backgroundRemovalQueue.Dequeue();
            _backgroundRemovalQueue.Enqueue(newTrace.Samples.ToArray());

            for (var i = 0; i < _nrSamples; i++)
            {
                if ((i >= _backgroundRemovalSampleStart) && (i <= _backgroundRemovalSampleEnd))
                {
                    // The queue length N stays constant, so adding new/N and removing oldest/N
                    // keeps the mean exact: for example, N = 4, a mean of 10, new 18 and oldest 6
                    // give 10 + 4.5 - 1.5 = 13.
                    _backgroundRemovalSampleAverage[i] += (double)newTrace.Samples[i] / _backgroundRemovalQueue.Count;
                    _backgroundRemovalSampleAverage[i] -= (double)tmpTraceBuffer[i] / _backgroundRemovalQueue.Count;
                    var t = (long)(_backgroundRemovalSampleAverage[i] * _backgroundRampFactors[i]);
                    // The subtraction is done in long so it cannot overflow before the result is
                    // clamped into int.
                    var v = ((long)newTrace.Samples[i]) - t;
                    newTrace.Samples[i] = (int)(v > int.MaxValue ? int.MaxValue :
                        v < int.MinValue ? int.MinValue : v);
                }
            }
        }
    }
}
