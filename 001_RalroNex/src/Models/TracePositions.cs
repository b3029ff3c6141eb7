/*
 * Links numbered traces to GPS positions through time. Each trace number maps to a timestamp,
 * interpolated between known traces, and that timestamp maps to a position interpolated between
 * GPS fixes. Before lookup, position timestamps are shifted by a GpsTimeShift mode: none, a fixed
 * offset, or an offset and scale. The estimated offset and scale come from matching the rate of
 * trace numbers against GPS speed on grids that go from coarse to fine. Lookups are cached per
 * trace number until ReprocessAll clears the cache, and the results feed drawing, profile
 * extraction and CorFileItem export.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SkiaSharp;

using Xamarin.Essentials;
using Xamarin.Forms;

using RalroNex.Models.Enums;
using RalroNex.Services;
using RalroNex.Services.Messages;
using RalroNex.Services.Utils;
using RalroNex.Utils;
using System.Collections.Concurrent;

namespace RalroNex.Models
{
    public class TracePositions : Positions
    {
        /// <summary>
        /// Kept in timestamp order: the constructor sorts it and AddTrace inserts in place, so
        /// index 0 holds the earliest trace and [^1] the latest.
        /// </summary>
        protected readonly List<TraceWithTimeStamp> _traces;
        /// <summary>
        /// Subtracted from position timestamps by ProcessNewPos and ShiftTimestamps. In BufferStart
        /// mode it is the estimated start time minus the first trace time.
        /// </summary>
        protected long _timeOffset = 0;
        protected GpsTimeShift _timeShift;
        /// <summary>
        /// The timestamp (local time) of the first gps position during the trace
        /// </summary>
        protected long _firstPosTime;
        public bool TraceAddedLast { get; set; } = false; // don't redraw trace position if trace came after position
        /// <summary>
        /// Stretch factor applied in BufferStart mode to position time measured from the first
        /// trace time; 1 leaves the spacing unchanged.
        /// </summary>
        protected double _timeScale = 1;
        /// <summary>
        /// Only non-null lookups are stored, so a trace outside the position range is tried again
        /// later. ReprocessAll clears the cache because shifted timestamps make it stale.
        /// </summary>
        private readonly Dictionary<int, (Position pos, int fix)> _tracePosByNr = new Dictionary<int, (Position pos, int fix)>();
        private readonly IActorSystemService _actor = DependencyService.Get<IActorSystemService>();
        /// <summary>
        /// Property name read by reflection when traces are sorted and inserted.
        /// </summary>
        protected readonly string sortedBy = "Timestamp";
        /// <summary>
        /// Position counts at which BufferStart mode re-estimates the shift, once each; a value
        /// turns true after its reprocess.
        /// </summary>
        private ConcurrentDictionary<int, bool> _recalculateAt =
            new ConcurrentDictionary<int, bool>(Environment.ProcessorCount, 20)
            { [25] = false, [52] = false, [80] = false, [100] = false, [120] = false, [150] = false, [180] = false, [250] = false, [500] = false };

        /// <summary>
        /// Starts with no traces. OneSecondFix needs its offset up front, while BufferStart derives
        /// its offset later in ShiftTimestamps.
        /// </summary>
        public TracePositions(GpsTimeShift timeShift)
        {
            _traces = new List<TraceWithTimeStamp>();
            _timeShift = timeShift;
            if (timeShift == GpsTimeShift.OneSecondFix)
            {
                _timeOffset = Constants.PPS_GPS_TO_ANTENNA_TICK_OFFSET; // 1 second
            }
        }

        public TracePositions(List<PositionWithTime> posList, List<TraceWithTimeStamp> traces, GpsTimeShift timeShift) : base(posList)
        {

            // Orders the traces by Timestamp, then keeps a trace only if its number exceeds the
            // last kept one, so numbers rise strictly with time. Example: numbers 1,2,2,5,3,6 in
            // time order keep 1,2,5,6.
            var t = traces.OrderBy(t => Helpers.GetPropertyValue<IComparable>(t, sortedBy)).ToList();
            var tncorrected = new List<TraceWithTimeStamp>();
            for (int i = 0; i < t.Count; i++)
            {
                if (tncorrected.Count == 0 || t[i].TraceNumber > tncorrected[^1].TraceNumber) tncorrected.Add(t[i]);
            }
            _traces = tncorrected;
            _timeShift = timeShift;
            // Applies the mode's shift to the positions passed to the base constructor.
            ShiftTimestamps();
        }

        /// <summary>
        /// Shifts each newly processed position according to the current mode. BufferStart example:
        /// offset 100, first trace time 1000, scale 1.01 and raw time 1600 give 1500, then (500 ×
        /// 1.01) + 1000 = 1505.
        /// </summary>
        protected override void ProcessNewPos(PositionWithTime processedPos)
        {
            base.ProcessNewPos(processedPos);
            // A new position clears the flag that AddTrace sets.
            TraceAddedLast = false;
            switch (_timeShift)
            {
                case GpsTimeShift.None:
                    return;
                case GpsTimeShift.BufferStart:
                    // With no traces yet, the position's own unshifted time serves as the pivot.
                    long firstTraceTime = (_traces.Count > 0) ? _traces[0].Timestamp : processedPos.Timestamp;
                    processedPos.Timestamp = processedPos.Timestamp - _timeOffset;
                    processedPos.Timestamp = (long)((processedPos.Timestamp - firstTraceTime) * _timeScale) + firstTraceTime;
                    CheckIfReprocessAll();
                    break;
                case GpsTimeShift.OneSecondFix:
                    processedPos.Timestamp = processedPos.Timestamp - _timeOffset;
                    return;
            }
        }

        /// <summary>
        /// Reprocessing moves every position timestamp. The shift is therefore redone, cached trace
        /// positions are dropped and listeners are told to redraw.
        /// </summary>
        public override void ReprocessAll()
        {
            base.ReprocessAll();
            ShiftTimestamps();
            _tracePosByNr.Clear();
            MessagingCenter.Send(new MsgRedrawPositions(), "MsgRedrawPositions");
        }

        public bool HaveProcessedPositions()
        {
            // In BufferStart mode, positions count as processed only after at least one threshold
            // reprocess has applied an estimated shift. Other modes need no estimate.
            if (_timeShift is GpsTimeShift.BufferStart) return _recalculateAt.Values.Any(v => v);
            else return true;
        }
        private void CheckIfReprocessAll()
        {
            // Keys returns a snapshot, so flags can be set inside the loop. Each unfired threshold
            // below the current length runs ReprocessAll once: a jump from 20 to 60 positions runs
            // it twice, for 25 and for 52.
            foreach (var posNr in _recalculateAt.Keys)
            {
                if (posNr < GetLength() && !_recalculateAt[posNr])
                {
                    ReprocessAll();
                    _recalculateAt[posNr] = true;
                }
            }
        }
        /// <summary>
        /// Rejects a duplicate number, or a number lower than that of a trace already stored at an
        /// earlier time. Example: with (time 100, number 10) stored, (time 200, number 5) is
        /// dropped with a warning. TraceAddedLast is set even for a rejected trace.
        /// </summary>
        public void AddTrace(TraceWithTimeStamp trace)
        {
            TraceAddedLast = true;
            var dublicate = _traces.Any(t => t.TraceNumber == trace.TraceNumber);
            var lowerTn = _traces.Any(t => t.TraceNumber > trace.TraceNumber && t.Timestamp < trace.Timestamp);
            if (dublicate || lowerTn)
            {
                if (dublicate) _actor.Log(SEVERITY.Warn, "Duplicate tracenumber in TracePositions");
                if (lowerTn) _actor.Log(SEVERITY.Warn, "Lower tracenumber in TracePositions");
                return;
            }
            _traces.InsertSorted(trace, sortedBy);
        }
        public bool PpsLock()
        {
            return _timeShift == GpsTimeShift.OneSecondFix;
        }

        /// <summary>
        /// Returns the internal list itself, so any change the caller makes alters this object's
        /// traces.
        /// </summary>
        public List<TraceWithTimeStamp> GetTraces()
        {
            return _traces;
        }

        /// <summary>
        /// Walks back from the newest trace until one timestamp falls inside the position range,
        /// and returns null if none does.
        /// </summary>
        public Position GetLatestKnownTracePosition()
        {
            Position pos = null;
            int i = _traces.Count - 1;
            while (pos == null && i >= 0) pos = GetPositionAtTime(_traces[i--].Timestamp).pos;
            return pos;
        }

        /// <summary>
        /// Resolves the trace number to a time with GetTraceTime, then the time to a position with
        /// GetPositionAtTime.
        /// </summary>
        public (Position pos, int fix) GetTracePositionAndFix(int traceNr)
        {
            // A single trace leaves nothing to interpolate between, so the first position and its
            // fix are used.
            if (_traces.Count == 1 && _positionList.Count > 0) return (_positionList[0], _positionList[0].FixLevel);
            if (_tracePosByNr.ContainsKey(traceNr)) return _tracePosByNr[traceNr];
            // Needs at least one trace, because GetTraceTime indexes the first and last trace.
            long timeStamp = GetTraceTime(traceNr);
            (Position pos, int fix) = GetPositionAtTime(timeStamp);
            if (pos != null) _tracePosByNr.Add(traceNr, (pos, fix));
            return (pos, fix);
        }
        public Position GetTracePosition(int traceNr)
        {
            return GetTracePositionAndFix(traceNr).pos;
        }
        /// <summary>
        /// Scans consecutive position pairs. An exact timestamp match returns that point, and a
        /// time strictly between two points returns their linear blend with the fix level of the
        /// earlier point. A time outside the range, or fewer than two positions, gives (null, 0).
        /// </summary>
        private (Position pos, int fix) GetPositionAtTime(long time)
        {
            Position position = null;
            for (int i = 0; i < _positionList.Count - 1; i++)
            {
                var p1 = _positionList[i];
                var p2 = _positionList[i + 1];

                if (p1.Timestamp == time) return (p1.AsPosition(), p1.FixLevel);
                else if (p2.Timestamp == time) return (p2.AsPosition(), p1.FixLevel);
                else if (p1.Timestamp < time && p2.Timestamp > time)
                {
                    // Example: p1 at 1000, p2 at 2000 and time 1250 give frac 0.25, so the result
                    // is 0.75 × p1 + 0.25 × p2.
                    double frac = (double)(time - p1.Timestamp) / (p2.Timestamp - p1.Timestamp);
                    return (p1.Multiply(1 - frac).Add(p2.Multiply(frac)), p1.FixLevel);
                }
            }
            // timestamp is outside Position range
            return (position, 0);
        }
        /// <summary>
        /// Maps a trace number to a time. It clamps to the first or last trace outside their
        /// numbers and otherwise interpolates linearly between the neighbouring traces.
        /// </summary>
        private long GetTraceTime(int traceNr)
        {
            // The third test is a shortcut for numbering that starts at 1 with no gaps, where
            // trace n sits at index n − 1; for example, trace 42 sits at index 41.
            if (traceNr <= _traces[0].TraceNumber) return _traces[0].Timestamp; // before first trace
            else if (traceNr >= _traces[^1].TraceNumber) return _traces[^1].Timestamp; // after last trace
            else if (_traces.Count > traceNr && _traces[traceNr - 1].TraceNumber == traceNr) return _traces[traceNr - 1].Timestamp;
            for (int i = 0; i < _traces.Count - 1; i++)
            {
                var t1 = _traces[i];
                var t2 = _traces[i + 1];
                if (t1.TraceNumber == traceNr) return t1.Timestamp;
                else if (t1.TraceNumber <= traceNr && t2.TraceNumber > traceNr)
                {
                    // Example: neighbours (number 10, time 1000) and (number 20, time 2000) give
                    // trace 13 a frac of 0.3 and a time of 1300.
                    double frac = (double)(traceNr - t1.TraceNumber) / (t2.TraceNumber - t1.TraceNumber);
                    return (long)(t1.Timestamp * (1 - frac) + t2.Timestamp * frac);
                }
            }
            return _traces[0].Timestamp;
        }
        /// <summary>
        /// Recomputes the shift from the current traces and positions and applies it to
        /// _positionList.
        /// </summary>
        public void ShiftTimestamps()
        {
            switch (_timeShift)
            {
                case GpsTimeShift.None:
                    return;
                case GpsTimeShift.BufferStart:
                    // An estimate needs both lists to be non-empty; otherwise the positions are
                    // left untouched.
                    if (_traces.Count < 1 || _positionListRaw.Count < 1) return;
                    long firstTraceTime = _traces[0].Timestamp;
                    long startTime;
                    double scale;
                    try
                    {
                        (startTime, scale) = FindFirstPosTime();
                    }
                    catch (Exception ex)
                    {
                        // Fallback when estimation fails: the raw position at index 50, or the
                        // last one in a shorter list, is taken as the first trace's time, with no
                        // scaling.
                        startTime = _positionListRaw[Math.Min(_positionListRaw.Count - 1, 50)].Timestamp;
                        scale = 1;
                        _actor.Log(SEVERITY.Warn, "Could not calc first trace position: " + ex.Message);
                    }
                    // Chosen so that a raw position at startTime lands exactly on the first trace
                    // time.
                    long offset = startTime - firstTraceTime;

                    _firstPosTime = startTime;
                    _timeScale = scale;
                    _timeOffset = offset;

                    ResetTimeStamps();
                    _positionList.ForEach(p => p.Timestamp -= _timeOffset); // shift all

                    // Scales around the first trace time, which stays fixed. Example: first trace
                    // 1000 and startTime 5000 turn raw 5000 into 1000, and raw 6000 into 2000 and
                    // then (1000 × scale) + 1000.
                    _positionList.ForEach(p => p.Timestamp = (long)((p.Timestamp - firstTraceTime) * _timeScale) + firstTraceTime);
                    break;
                case GpsTimeShift.OneSecondFix:
                    _timeOffset = Constants.PPS_GPS_TO_ANTENNA_TICK_OFFSET;

                    ResetTimeStamps();
                    _positionList.ForEach(p => p.Timestamp -= _timeOffset); // shift all
                    break;
            }
        }
        /// <summary>
        /// get trace position at first abolute time
        /// </summary>
        public Position GetStartPosition()
        {
            // Tries traces from the earliest until one resolves to a position, and returns null if
            // none does.
            int i = 0;
            Position startPos = null;
            while (startPos == null && i < _traces.Count) startPos = GetTracePosition(_traces[i++].TraceNumber);
            return startPos;
        }
        /// <summary>
        /// get trace position at last abolute time
        /// </summary>
        public Position GetEndPosition()
        {
            // Tries traces from the latest backwards until one resolves to a position, and returns
            // null if none does.
            int i = _traces.Count - 1;
            Position endPos = null;
            while (endPos == null && i >= 0) endPos = GetTracePosition(_traces[i--].TraceNumber);
            return endPos;
        }

        /// <summary>
        /// Traces with no position in range are left out, so this list can be shorter than the
        /// trace list.
        /// </summary>
        public List<Position> GetAllTracePositions()
        {
            return _traces.Select(trace => GetTracePosition(trace.TraceNumber)).Where(pos => pos != null).ToList();
        }
        /// <summary>
        /// get gps positions that where timestamp falls within trace-time 
        /// </summary>
        public List<Position> GetProfilePositions()
        {
            var profilePositions = new List<Position>();
            Position startPos = GetStartPosition();
            if (startPos != null) profilePositions.Add(startPos);

            // Keeps each position that ends an interval (previous position time, own time] holding
            // at least one trace time. For index 0 the interval is empty, so the first GPS
            // position is never picked here.
            for (int i = 0; i < _positionList.Count; i++)
            {
                var ts1 = _positionList[i].Timestamp;
                var ts0 = _positionList[Math.Max(0, i - 1)].Timestamp;

                bool isBetweenTrace = false;
                for (int j = 0; j < _traces.Count; j++)
                {
                    if (_traces[j].Timestamp > ts0 && _traces[j].Timestamp <= ts1)
                    {
                        isBetweenTrace = true;
                        break;
                    }
                }
                if (isBetweenTrace) profilePositions.Add(_positionList[i]);
            }
            Position endPos = GetEndPosition();
            if (startPos != null) profilePositions.Add(endPos);
            return profilePositions;
        }
        /// <summary>
        /// get drawable trace positions
        /// </summary>
        public List<GpsPoint> GetDrawableProfilePositions(CoordinateReference coordinateReference)
        {
            return GetAllTracePositions().Select(pos => pos.AsDrawableGpsPoint(coordinateReference)).ToList();
        }

        /// <summary>
        /// calculates the best matching line 
        /// </summary>
        public (double center, double total) GetCheapestLineAtResolution(double resampleScale, int topCenter, int spanLen, double midRatio, double deltaRatio)
        {
            // Builds two curves on the same time grid, trace-number rate and GPS speed, and lets
            // MatchCurves find the start and time ratio that align them best. The start is
            // returned in position-index units and the ratio as found.
            long totalTraceTime = GetTotalTraceTime();
            long totalGpsTime = GetTotalGpsTime();
            int gpsLen = GetLength();
            (double[] x1, double[] y1) = GetTraceDistance();
            (double[] deltaLong, double[] gpsVec) = GetGpsVelocity();
            // Both grids share one step: gpsLen × resampleScale samples span the GPS time, and the
            // trace grid uses the same step over the trace time. Example: gpsLen 1000, scale 0.4
            // and a trace time half the GPS time give 400 and 200 samples.
            int newLenTrace = (int)(gpsLen * resampleScale * ((double)totalTraceTime / totalGpsTime));
            int newLenGps = (int)(gpsLen * resampleScale);

            int firstMove = GetFirstVelocityChange(topCenter, gpsVec);
            // Matching uses at least 1200 positions, and at least 100 beyond the first movement
            // after topCenter.
            int gpsLenToUse = Math.Max(1200, firstMove + 100);
            // Align the end;
            int newLenGpsCut = (int)Math.Min(newLenGps, gpsLenToUse * resampleScale);
            // The trace curve keeps the same fraction of its length as the cut GPS curve.
            int newLenTraceCut = (int)(newLenGpsCut * ((double)totalTraceTime / totalGpsTime));

            // regridding 
            double[] x0 = Enumerable.Range(0, newLenTrace).Select(v => (double)v).ToArray();
            double[] y1interp = Helpers.ResampleToEquidistant(x1, y1, newLenTrace);
            // The grid index serves as time, so this derivative is in trace numbers per sample.
            double[] devOfy1 = ApproxDerivative(x0, y1interp);
            double[] gpsVelInterp = Helpers.ResampleToEquidistant(deltaLong, gpsVec, newLenGps);
            var curve1 = devOfy1.Take(newLenTraceCut).ToArray();
            var curve2 = gpsVelInterp.Take(newLenGpsCut).ToArray();
            // Normalising by the peak of an 8-point moving average stops single spikes from
            // shrinking the rest of the curve.
            var smoothCurve1 = Helpers.MovingAverage(curve1, 8);
            var smoothCurve2 = Helpers.MovingAverage(curve2, 8);
            Helpers.NormalizeArr(ref curve1, smoothCurve1.Max()); // extreme values are caused by oscilating wheels
            Helpers.NormalizeArr(ref curve2, smoothCurve2.Max()); // extreme values are caused by oscilating wheels

            // The search centre and span are given in position indices and scaled onto the grid,
            // and the allowed ratio change narrows as resolution rises.
            double topCent = resampleScale * topCenter;
            double topSpan = resampleScale * spanLen;
            var gridMatcher = new MatchCurves(curve1, curve2, (int)topCent, (int)topSpan, midRatio, deltaRatio / resampleScale, true);
            var (bestStart, bestRatio) = gridMatcher.GetCheapestLine();

            // Dividing by resampleScale converts the grid start back to position indices.
            return (bestStart / resampleScale, bestRatio);
        }

        /// <summary>
        /// Returns the first index from startSearch whose speed differs from the first sample by
        /// more than 1e-8, or 0 if no index does.
        /// </summary>
        private static int GetFirstVelocityChange(int startSearch, double[] gpsVel)
        {
            int firstMove = 0;
            for (int i = startSearch; i < gpsVel.Length; i++)
                if (Math.Abs(gpsVel[0] - gpsVel[i]) * 1e7 > 0.1)
                {
                    firstMove = i;
                    break;
                }
            return firstMove;
        }

        /// <summary>
        /// Needs a non-empty raw position list.
        /// </summary>
        private long GetTotalGpsTime()
        {
            return _positionListRaw[^1].Timestamp - _positionListRaw[0].Timestamp;
        }
        /// <summary>
        /// Needs at least one trace.
        /// </summary>
        private long GetTotalTraceTime()
        {
            return _traces[^1].Timestamp - _traces[0].Timestamp;
        }

        /// <summary>
        /// Estimates the raw time that matches the first trace, together with the time scale. With
        /// 52 or fewer raw positions, or fewer than 20 traces, it falls back to a fixed raw
        /// timestamp and scale 1.
        /// </summary>
        private (long time, double scale) FindFirstPosTime()
        {
            if (_positionListRaw.Count <= 52) return (_positionListRaw[^1].Timestamp, 1);
            if (_traces.Count < 20) return (_positionListRaw[52].Timestamp, 1); // To small trace dataset We need at least 20 traces 
            int gpsLen = GetLength();
            double totalGpsTime = GetTotalGpsTime();

            // Three passes go from coarse to fine, each seeding the next with its centre and
            // ratio. The span narrows (70, 6, 4), the allowed ratio change narrows (0.1, 0.02,
            // 0.008) and the resolution rises (0.4 or 1, then 2, then 8).
            int topSpan = 70;
            double resampleScale = gpsLen > 300 ? 0.4 : 1d;
            double resampleScaleLow = 2;
            double resampleScaleHigh = 8;
            (double center, double total) = GetCheapestLineAtResolution(resampleScale, 50, topSpan, 1, 0.1);
            (double centerLow, double totalLow) = GetCheapestLineAtResolution(resampleScaleLow, (int)center, 6, total, 0.02);
            (double centerHigh, double totalHigh) = GetCheapestLineAtResolution(resampleScaleHigh, (int)centerLow, 4, totalLow, 0.008);

            // High precision, long timeline
            double scale = 1 / totalHigh;
            // The scale is the inverse of the final ratio, and the final centre, as a fraction of
            // the index range, maps to the same fraction of GPS time. Example: centre 100, 1001
            // positions and 200000 time units give the first raw time + 20000.
            double scaleGpsToTrace = centerHigh / (gpsLen - 1);
            return ((long)(totalGpsTime * scaleGpsToTrace) + _positionListRaw[0].Timestamp, scale);
        }

        /// <summary>
        /// Uses central differences, copying each end value from its inner neighbour. Example: y 0,
        /// 2, 6 at times 0, 1, 2 gives 3, 3, 3. Needs at least two samples.
        /// </summary>
        private double[] ApproxDerivative(double[] time, double[] y)
        {
            double[] deltaLat = new double[y.Length];
            for (int i = 1; i < y.Length - 1; i++)
            {
                deltaLat[i] = (y[i + 1] - y[i - 1]) / (time[i + 1] - time[i - 1]);
            }
            deltaLat[0] = deltaLat[1]; // extrapolate endpoint
            deltaLat[^1] = deltaLat[^2]; // extrapolate endpoint

            return deltaLat;
        }

        /// <summary>
        /// Pairs time since the first trace with trace number; the derivative of this series is the
        /// trace rate.
        /// </summary>
        private (double[] time, double[] tracenumber) GetTraceDistance()
        {
            double[] x = new double[_traces.Count];
            double[] y = new double[_traces.Count];
            for (int i = 0; i < _traces.Count; i++)
            {
                x[i] = (double)_traces[i].Timestamp - _traces[0].Timestamp;
                y[i] = _traces[i].TraceNumber;
            }
            return (x, y);
        }
        /// <summary>
        /// Speed at each inner position is the distance between its neighbours over their time gap;
        /// neighbours 4 units apart at times 0 and 20 give 0.2. End speeds copy the nearest inner
        /// ones, and the last time extends by the final gap.
        /// </summary>
        private (double[] time, double[] gpsVelocity) GetGpsVelocity()
        {
            double[] x = new double[_positionListRaw.Count];
            double[] deltaPos = new double[_positionListRaw.Count];
            for (int i = 1; i < deltaPos.Length - 1; i++)
            {
                x[i] = (double)_positionListRaw[i].Timestamp - _positionListRaw[0].Timestamp;
                deltaPos[i] = _positionListRaw[i - 1].XYDistanceTo(_positionListRaw[i + 1]) /
                    ((double)_positionListRaw[i + 1].Timestamp - _positionListRaw[i - 1].Timestamp);
            }
            x[0] = 0;
            x[^1] = x[^2] + (_positionListRaw[^1].Timestamp - _positionListRaw[^2].Timestamp);
            deltaPos[0] = deltaPos[1]; // extrapolate endpoint
            deltaPos[^1] = deltaPos[^2]; // extrapolate endpoint

            return (x, deltaPos);
        }

        /// <summary>
        /// Exports one item per trace, skipping traces without a position and those numbered below
        /// the last exported one. With a GeoReference, N/S and E/W follow the sign of the
        /// coordinates, and zero counts as S or W. Without one, raw X, Y, Z are written with units
        /// X and Y.
        /// </summary>
        public List<CorFileItem> ToCorFileItems(GeoReference geoReference)
        {
            var traceList = new List<CorFileItem>();
            int lastTraceNr = 0;
            foreach (var trace in _traces)
            {
                if (trace.TraceNumber < lastTraceNr)
                {
                    _actor.Log(SEVERITY.Warn, "Tracenumbers not in order in TracePositions");
                    continue;
                }
                // Clearing the cache before each lookup makes every exported position freshly
                // computed from the current timestamps.
                _tracePosByNr.Clear();
                (var pos, var fix) = GetTracePositionAndFix(trace.TraceNumber);
                if (pos == null) continue;
                lastTraceNr = trace.TraceNumber;
                GpsPoint gpspos;
                string latUnit, longUnit;
                if (geoReference != null)
                {
                    gpspos = pos.AsGpsPoint(geoReference);
                    latUnit = gpspos.Latitude > 0 ? "N" : "S";
                    longUnit = gpspos.Longitude > 0 ? "E" : "W";
                }
                else
                {
                    gpspos = new GpsPoint { Longitude = pos.X, Latitude = pos.Y, Elevation = pos.Z };
                    latUnit = "Y";
                    longUnit = "X";
                }
                // The Timestamp is read as DateTime ticks, and a missing elevation becomes height
                // 0.
                var item = new CorFileItem
                {
                    TraceNo = trace.TraceNumber,
                    Latitude = gpspos.Latitude,
                    Longitude = gpspos.Longitude,
                    LatUnit = latUnit,
                    LongUnit = longUnit,
                    FixLevel = fix,
                    Height = gpspos.Elevation ?? 0,
                    TraceTime = new DateTime(trace.Timestamp)
                };
                traceList.Add(item);
            }
            return traceList;
        }
    }
}
