/*
 * Filters lists of radar-style traces sample by sample, running background removal, AGC and linear
 * gain in a fixed order on a copy of each trace's raw samples. The filters rely on per-sample
 * statistic vectors (a mean, a mean absolute value and its vertical moving average), which are
 * rebuilt from windows of the trace list when flags request it. A FilterVersion counter ties the
 * parts together: the setters and the first-time thresholds bump it, and FilterTraces re-filters
 * only traces stamped with an older version. FilterTraces then converts the filtered samples to
 * monochrome bytes and returns just the traces it re-filtered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalroNex.Interfaces;
using RalroNex.Models;
using RalroNex.Models.Enums;
using RalroNex.Services.Utils;
namespace RalroNex.Services.Filters
{
    class FilterHandler
    {
        #region Properties

        private bool _isCalculating;
        private bool _agcEnabled;

        /// <summary>
        /// Per-sample mean used by background removal.
        /// </summary>
        private readonly long[] _avg;
        /// <summary>
        /// Per-sample mean of absolute values, from which the AGC envelope is built.
        /// </summary>
        private readonly long[] _absAvg;
        /// <summary>
        /// Vertical moving average of _absAvg, which is the AGC envelope; _movingAvgMax holds its
        /// peak.
        /// </summary>
        private readonly long[] _movingAvg;

        private readonly int _sampleCount;
        private long _movingAvgMax;

        /// <summary>
        /// The vertical window is measured in samples within a trace; the horizontal and background
        /// windows are measured in traces.
        /// </summary>
        private readonly int _agcVerticalWinLen = 20;
        private readonly int _agcHorizWinLen = 50;
        private readonly int _bgRemovalWinLen = 200;

        private bool _haveCalcedAgcVectors;
        private bool _haveCalcedAvgVectors;

        private bool _recalcAvgVector;
        private bool _recalcAgcVectors;

        private int _traceCount;
        private int _prevAvgRecalcTraceCount;
        private readonly Dictionary<FilterStackItemId, FilterStackItem> _filterstack;

        private readonly LinearGain _linearGainFilter = new LinearGain();

        private readonly BackgroundRemoval _backgroundRemoval = new BackgroundRemoval();
        private float _linearGain;

        /// <summary>
        /// Background removal runs first so that AGC sees background-free data, and linear gain
        /// runs last, where it also marks the trace's version.
        /// </summary>
        private readonly List<FilterStackItemId> _filterStackOrder = new List<FilterStackItemId>()
        {
            FilterStackItemId.BackgroundRemoval,
            FilterStackItemId.AGC,
            FilterStackItemId.LinearGain
        };

        /// <summary>
        /// Enabling AGC also requests a rebuild of the AGC vectors; disabling it only deactivates
        /// the stage.
        /// </summary>
        public bool AgcEnabled
        {
            set
            {
                _agcEnabled = value;
                OnFilterUpdated(value, FilterStackItemId.AGC);
            }
        }

        /// <summary>
        /// Both vectors are flagged for rebuild because the AGC vectors are computed after
        /// background removal.
        /// </summary>
        public bool BackgroundRemovalEnabled
        {
            set
            {
                OnFilterUpdated(value, FilterStackItemId.BackgroundRemoval);
            }
        }

        public float LinearGain
        {
            get
            {
                return _linearGain;
            }
            set
            {
                // Any gain assignment bumps FilterVersion so that every trace is re-filtered with
                // the new value on the next FilterTraces call.
                OnFilterUpdated(true, FilterStackItemId.LinearGain);
                _linearGain = value;
            }
        }

        public int FilterVersion { get; set; } = 1;

        public int? ZeroLevelOffset { get; set; } = null;
        #endregion
        #region Methods

        /// <summary>
        /// The sample count fixes the length of every vector, and the loops index trace arrays up
        /// to that count, so each trace needs at least that many samples.
        /// </summary>
        public FilterHandler(int sampleCount, bool backgroundRemovalEnabled, bool AGCEnabled)
        {
            _sampleCount = sampleCount;
            _avg = new long[_sampleCount];
            _absAvg = new long[_sampleCount];
            _movingAvg = new long[_sampleCount];
            _filterstack = new Dictionary<FilterStackItemId, FilterStackItem>
            {
                {FilterStackItemId.AGC,new FilterStackItem
                {
                    Id = FilterStackItemId.AGC,
                    Method = AGCFilter,
                    RecalcMethod = RecalcAbsAverageVector,
                    IsActive = AGCEnabled
                } },
                {FilterStackItemId.BackgroundRemoval,new FilterStackItem
                {
                    Id = FilterStackItemId.BackgroundRemoval,
                    Method = BackgroundRemoval,
                    RecalcMethod = RecalcAverageVector,
                    IsActive = backgroundRemovalEnabled
                    ,
                } },
                {FilterStackItemId.LinearGain,new FilterStackItem
                {
                    Id = FilterStackItemId.LinearGain,
                    Method = LinearGainFilter,
                    IsActive = true
                } }
            };
        }

        /// <summary>
        /// Updates the running means incrementally with integer division: for example, a mean of 10
        /// after 3 traces plus a new sample of 14 gives (30 + 14) / 4 = 11; a later windowed
        /// recalculation clears and replaces these vectors, while _traceCount keeps counting.
        /// </summary>
        public void FilterNewTrace(Trace trace)
        {
            _traceCount++;
            //recalc avg and absAvg vectors
            for (var i = 0; i < _sampleCount; i++)
            {
                _avg[i] = ((_avg[i] * (_traceCount - 1)) + trace.Samples[i]) / _traceCount;
                _absAvg[i] = ((_absAvg[i] * (_traceCount - 1)) + Math.Abs(trace.Samples[i])) / _traceCount;
            }

        }
        public List<Trace> FilterTraces(List<Trace> traces)
        {
            // A call made while another is in progress returns null instead of waiting; an
            // exception caught below also yields null.
            if (_isCalculating) return null;
            try
            {
                _isCalculating = true;

                // This runs before the version is captured, so a bump triggered by a threshold
                // takes effect in this same call.
                UpdateRecalcBooleans(traces.Count);
                var filterVersion = FilterVersion;

                //The check is done so that the averages are recalculated on the first trace to avoid multiple call for recalculation which is expensive
                if (_recalcAvgVector)
                {
                    // The background vector is rebuilt before the AGC vectors because the AGC pass
                    // runs background removal with the current _avg.
                    RecalcVectorForFilter(traces, FilterStackItemId.BackgroundRemoval);
                }
                if (_recalcAgcVectors)
                {
                    RecalcVectorForFilter(traces, FilterStackItemId.AGC);
                }

                // Traces already at the current version are skipped and left out of the result;
                // the raw samples are copied afresh because every filter modifies its buffer in
                // place.
                var filterList = traces.Where(t => t.FilterVersion != filterVersion).ToList();
                ResetFilteredSamples(filterList);

                foreach (var filterId in _filterStackOrder)
                {
                    var item = _filterstack[filterId];
                    if (item.IsActive)
                    {
                        foreach (var trace in filterList)
                        {
                            item.Method(trace.FilteredSamples);

                            // Stamping happens in the final stage's pass, so a stamped trace is
                            // skipped until FilterVersion is bumped again.
                            if (filterId == _filterStackOrder[_filterStackOrder.Count - 1]) // if the last one then we can mark with filter version
                                trace.FilterVersion = filterVersion;
                        }
                    }
                }

                FilteredSamplesToBytes(filterList);
                return filterList;
            }
            catch (Exception ex)
            {
            }
            finally
            {
                // The flag is reset here even after an exception, so later calls are not refused
                // forever.
                _isCalculating = false;
            }
            return null;
        }

        /// <summary>
        /// The first time the list exceeds 50 traces, both vectors are rebuilt, and the first time
        /// it exceeds 200, the mean is rebuilt; each of these bumps the version. The mean is also
        /// refreshed whenever the count exceeds the last refresh count by more than 20, e.g. at 21,
        /// then at 42.
        /// </summary>
        private void UpdateRecalcBooleans(int traceCount)
        {
            //One time calculation of both averages
            if (!_haveCalcedAgcVectors && traceCount > _agcHorizWinLen)
            {
                _haveCalcedAgcVectors = true;
                _recalcAgcVectors = true;
                _recalcAvgVector = true;
                FilterVersion++; //Trigger filter recalculation
            }
            if (!_haveCalcedAvgVectors && traceCount > _bgRemovalWinLen)
            {
                _haveCalcedAvgVectors = true;
                _recalcAvgVector = true;
                FilterVersion++; //Trigger filter recalculation
            }
            //We have enough traces to avoid wrong calculating and no calculating has been done since the last update trigger
            if (traceCount > _prevAvgRecalcTraceCount + 20)
            {
                _recalcAvgVector = true;
                _prevAvgRecalcTraceCount = traceCount;
            }
        }

        private void RecalcVectorForFilter(List<Trace> traces, FilterStackItemId filterItemId)
        {
            switch (filterItemId)
            {
                case FilterStackItemId.BackgroundRemoval:
                    // Takes the last entries of the list, up to 200 of them: with 250 traces this
                    // is GetRange(50, 200), and with 120 traces it is GetRange(0, 120).
                    var bgRemovalTraces = traces.GetRange(Math.Max(0, traces.Count - _bgRemovalWinLen), Math.Min(traces.Count, _bgRemovalWinLen));
                    // Background removal is the first stage, so this pass only copies the raw
                    // samples, and _avg becomes a mean of unfiltered data.
                    TracesThroughFilterStack(bgRemovalTraces, FilterStackItemId.BackgroundRemoval);
                    RecalcAverageVector(bgRemovalTraces);
                    _recalcAvgVector = false;
                    _haveCalcedAvgVectors = true;
                    break;
                case FilterStackItemId.AGC:
                    // AGC uses the first entries of the list, up to 50 of them, and is marked as
                    // calculated even when fewer traces are available.
                    var horizFilterTraces = traces.GetRange(0, Math.Min(traces.Count, _agcHorizWinLen));
                    //If we are using AGC then we do background removal first if enabled.
                    //This is neccessary for AGC to work properly
                    TracesThroughFilterStack(horizFilterTraces, FilterStackItemId.AGC);
                    RecalcAbsAverageVector(horizFilterTraces);
                    _recalcAgcVectors = false;
                    _haveCalcedAgcVectors = true;
                    break;
            }
        }

        /// <summary>
        /// Resets the traces to raw samples and applies the active stages that come before
        /// breakAtId, stopping at that stage without running it.
        /// </summary>
        private void TracesThroughFilterStack(List<Trace> traces, FilterStackItemId breakAtId)
        {
            ResetFilteredSamples(traces);
            foreach (var filterId in _filterStackOrder)
            {
                var item = _filterstack[filterId];
                //If at breaking point stop (as default AGC must stop before BackgroundRemoval and not after)
                if (item.Id == breakAtId) return;

                if (!item.IsActive) continue;
                foreach (var trace in traces)
                {
                    item.Method(trace.FilteredSamples);
                }
            }
        }

        private void ResetFilteredSamples(List<Trace> traces)
        {
            foreach (var trace in traces)
            {
                Array.Copy(trace.Samples, trace.FilteredSamples, trace.Samples.Length);
            }
        }

        private void FilteredSamplesToBytes(List<Trace> traces)
        {
            foreach (var trace in traces)
            {
                Helpers.ConvertIntToByteArray(trace.FilteredSamples, trace.FilteredMonochromeSamples);
            }
        }

        private void OnFilterUpdated(bool isActive, FilterStackItemId filterItemId)
        {
            //Filters to apply to next trace
            FilterVersion += 1;
            _filterstack[filterItemId].IsActive = isActive;

            //recalculate avg and abs averages if background or AGC status is changed
            if (filterItemId == FilterStackItemId.BackgroundRemoval)
            {
                _recalcAvgVector = true;
                _recalcAgcVectors = true;
            }

            if (filterItemId == FilterStackItemId.AGC && isActive)
                _recalcAgcVectors = true;
        }

        private void RecalcAverageVector(List<Trace> traces)
        {
            Array.Clear(_avg, 0, _sampleCount);
            foreach (var trace in traces)
            {
                for (var i = 0; i < _sampleCount; i++)
                {
                    // Each sample is divided by the trace count before it is added, truncating per
                    // term; for example, three traces with value 5 add up to 1 + 1 + 1 = 3.
                    _avg[i] += trace.FilteredSamples[i] / traces.Count;
                }
            }
        }
        private void RecalcAbsAverageVector(List<Trace> traces)
        {
            Array.Clear(_absAvg, 0, _sampleCount);
            Array.Clear(_movingAvg, 0, _sampleCount);
            _movingAvgMax = 0;
            foreach (var trace in traces)
            {
                for (var i = 0; i < _sampleCount; i++)
                {
                    // The two lowest int values are replaced by int.MaxValue because
                    // Math.Abs(int.MinValue) throws an OverflowException.
                    _absAvg[i] += (trace.FilteredSamples[i] < -2147483646 ? int.MaxValue : Math.Abs(trace.FilteredSamples[i])) / traces.Count;
                }
            }
            // Centred window of 20 samples: index j averages _absAvg[j-10] to _absAvg[j+9], so j =
            // 10 uses indices 0 to 19; the edges are handled below.
            for (var j = (_agcVerticalWinLen / 2); j < _sampleCount - (_agcVerticalWinLen / 2); j++)
            {
                for (var i = -(_agcVerticalWinLen / 2); i < (_agcVerticalWinLen / 2); i++)
                {
                    if (_movingAvg.Length > j)
                        _movingAvg[j] += _absAvg[j + i] / _agcVerticalWinLen;
                }
            }
            // The first 10 entries, which lack a full window, copy the value at index 10; the
            // length checks avoid out-of-range reads when there are few samples.
            for (var k = 0; k < (_agcVerticalWinLen / 2); k++)
            {
                if (_movingAvg.Length > _agcVerticalWinLen / 2 && _movingAvg.Length > k)
                    _movingAvg[k] = _movingAvg[_agcVerticalWinLen / 2];
            }
            // The last 10 entries copy the last fully windowed value, at index _sampleCount - 11.
            for (var j = _sampleCount - (_agcVerticalWinLen / 2); j < _sampleCount; j++)
            {
                if (_movingAvg?.Length > _sampleCount - (_agcVerticalWinLen / 2) - 1 &&
                    _movingAvg?.Length > j && _sampleCount - (_agcVerticalWinLen / 2) - 1 > 0)
                    _movingAvg[j] = _movingAvg[_sampleCount - (_agcVerticalWinLen / 2) - 1];
            }
            // The envelope peak is the reference level that AGC scales every sample towards.
            for (var j = 0; j < _sampleCount; j++)
            {
                if (_movingAvg[j] > _movingAvgMax) _movingAvgMax = _movingAvg[j];
            }
        }

        /// <summary>
        /// Passes the buffer and the current mean vector to the BackgroundRemoval instance.
        /// </summary>
        private void BackgroundRemoval(int[] filteredTraceBuffer)
        {
            _backgroundRemoval.Filter(ref filteredTraceBuffer, _avg);
        }

        private void LinearGainFilter(int[] filteredTraceBuffer)
        {
            _linearGainFilter.Filter(ref filteredTraceBuffer, LinearGain);
        }

        private void AGCFilter(int[] filteredTraceBuffer)
        {
            // Until the AGC vectors are computed, the buffer passes through unchanged.
            if (!_haveCalcedAgcVectors) return;
            // A null offset is treated as 0, which skips the taper loop so every sample gets full
            // gain; the taper covers at most 10 samples.
            var zeroLevel = ZeroLevelOffset ?? 0;
            var taper = Math.Min(zeroLevel, 10);

            for (var i = 0; i < zeroLevel; i++)
            {
                // Samples more than the taper length above ZeroLevelOffset are zeroed. Those
                // inside the taper ramp from 0 up to full gain. For example, with zeroLevel = 30: i < 20
                // gives 0, and i = 25 gets a weight of (10 - 5) / 10 = 0.5.
                if (zeroLevel - i - taper > 0)
                {
                    filteredTraceBuffer[i] = 0;
                }
                else
                {
                    //Inside Delay
                    var v1 = 0.5 * filteredTraceBuffer[i] * (_movingAvgMax / (_movingAvg[i] + 1E-15)) *
                                        ((taper - (zeroLevel - i)) / (double)taper);
                    // The value is clamped before the cast because converting an out-of-range
                    // double to int gives an unspecified result.
                    filteredTraceBuffer[i] = (int)(v1 > Int32.MaxValue ? Int32.MaxValue :
                                             v1 < Int32.MinValue ? Int32.MinValue : v1);
                }
            }

            // The gain is 0.5 * peak / envelope: for example, a peak of 1000 and an envelope of
            // 100 give a factor of 5; the tiny constant prevents division by zero, and the clamp
            // caps the result.
            for (var i = zeroLevel; i < _sampleCount; i++)
            {
                //Outside Delay
                var v1 = 0.5 * filteredTraceBuffer[i] * (_movingAvgMax / (_movingAvg[i] + 1E-15));
                filteredTraceBuffer[i] = (int)(v1 > Int32.MaxValue ? Int32.MaxValue :
                                         v1 < Int32.MinValue ? Int32.MinValue : v1);
            }
        }
        #endregion

    }
}
