/*
 * Fits a straight line through a grid of absolute differences, where row i compares xArr[i] and
 * column j compares yArr[j]. The constructor derives a band of candidate columns for each row from
 * a range of top offsets and a range of slopes. It also precomputes integer base paths for each
 * end offset and fills in distances only inside the band. GetCheapestLine slides every base path
 * across every top offset and keeps the one with the lowest mean distance. GetCheapestLineHough
 * instead emits (distance, slope, offset) votes from near-zero cells.
 * GetCompleteDistanceMatrixWithPath needs GetCheapestLine to have run first, because it reads the
 * chosen path.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace RalroNex.Services
{
    public class MatchCurves
    {
        private readonly int _xLen;
        private readonly int _yLen;
        private readonly double[] _xArr;
        private readonly double[] _yArr;
        /// <summary>
        /// Banded storage: _distances[i][k] holds the distance between xArr[i] and yArr[GetStart(i)
        /// + k]. A row whose band is empty stays null.
        /// </summary>
        private readonly double[][] _distances;
        /// <summary>
        /// Each entry is a line from (0,0) to (_xLen - 1, bj), with columns relative to a top
        /// offset that is added later.
        /// </summary>
        private readonly List<Tuple<int, int>[]> _basePaths;
        private Tuple<int, int>[] _bestPath;
        private int _bestStart;
        private double _bestRatio;

        private readonly int _topStart;
        private readonly int _topEnd;

        private readonly int _botStart;
        private readonly int _botEnd;

        private readonly double _midRatio;
        private readonly double _deltaRatio;

        public MatchCurves(double[] xArr, double[] yArr, int topCenter, int spanLen, double ratio, double deltaRatio, bool ommitZeroXVals)
        {
            _xLen = xArr.Length;
            _yLen = yArr.Length;
            if (_xLen == 0 || _yLen == 0)
            {
                throw new ArgumentException("Both arrays need to have at least one value.");
            }
            _xArr = xArr;
            _yArr = yArr;
            _distances = new double[_xLen][];
            _basePaths = new List<Tuple<int, int>[]>();

            // Top offsets span topCenter ± spanLen/2, clamped to the array. For example, topCenter
            // 20, spanLen 10, _yLen 100 and _xLen 11 give _topStart 15 and _topEnd 25.
            _topStart = Math.Max(0, Math.Min(topCenter - spanLen / 2, _yLen - _xLen / 2 - 2));
            _topEnd = Math.Min(topCenter + spanLen / 2, _yLen - _xLen / 2);

            _bestStart = topCenter;
            _midRatio = ratio;
            _deltaRatio = deltaRatio;
            _bestRatio = ratio;

            (int jStart, int jEnd) = GetJRangeBot();

            // The bottom edge is the top range shifted by the end offsets. With ratio 1,
            // deltaRatio 0.2 and _xLen 11, GetJRangeBot gives 8..12, so _botStart is 23 and
            // _botEnd is 37.
            _botStart = jStart + _topStart;
            _botEnd = jEnd + _topEnd;

            // Both calls go through GetStart and GetEnd, which read the four band fields, so they
            // must come after those fields are set.
            CalculateBasePaths(ommitZeroXVals);
            CalculateDistancesForLine();
        }

        private void CalculateDistancesForLine()
        {
            for (int i = 0; i < _xLen; ++i)
            {
                double xVal = _xArr[i];

                int iYStart = GetStart(i);
                int iYEnd = Math.Min(GetEnd(i), _yLen - 1);

                int numVals = iYEnd - iYStart + 1;

                if (numVals < 1)
                {
                    continue;
                }

                _distances[i] = new double[numVals];

                for (int j = 0; j < numVals; j++)
                {
                    double aDif = xVal - _yArr[j + iYStart];
                    // The square root of a square is the absolute difference.
                    _distances[i][j] = Math.Sqrt(aDif * aDif);
                }
            }
        }

        public double[][] GetCompleteDistanceMatrix()
        {
            double[][] retArr = new double[_xLen][];

            for (int i = 0; i < _xLen; ++i)
            {
                retArr[i] = new double[_yLen];
                double xVal = _xArr[i];

                for (int j = 0; j < _yLen; j++)
                {
                    double aDif = xVal - _yArr[j];
                    retArr[i][j] = Math.Sqrt(aDif * aDif);
                }
            }

            return retArr;
        }

        public double[][] GetCompleteDistanceMatrixWithPath()
        {
            double[][] retArr = GetCompleteDistanceMatrix();

            foreach ((int i, int j) in _bestPath)
            {
                // bp[0] is (0,0), so _bestStart is the column at row 0 and path columns are
                // offsets from it. The walk stops at the first cell past the last column.
                int realJ = _bestStart + j;

                if (realJ > _yLen - 1)
                {
                    break;
                }

                retArr[i][realJ] = 1;
            }

            return retArr;
        }

        private int GetEnd(int i)
        {
            // The band edge moves linearly from the top bound at row 0 to the bottom bound at the
            // last row, widened by two columns. With the example numbers, GetEnd(0) is 27 and
            // GetEnd(10) is 39, while GetStart(0) is 13 and GetStart(10) is 21.
            int retEnd = (int) Math.Ceiling((double) i / (_xLen - 1) * (_botEnd - _topEnd)) + _topEnd + 2;

            return Math.Min(retEnd, _yLen - 1);
        }

        private int GetStart(int i)
        {
            int retStart = (int) Math.Floor((double) i / (_xLen - 1) * (_botStart - _topStart)) + _topStart - 2;

            return Math.Max(retStart, 0);
        }

        private void CalculateBasePaths(bool ommitZeroXVals)
        {
            (int jStart, int jEnd) = GetJRangeBot();

            // One base path per integer end offset bj in [jStart, jEnd]. jEnd itself is included.
            for (int bj = jStart; bj <= jEnd; ++bj)
            {
                List<Tuple<int, int>> path = GetLinePath(0, 0, _xLen - 1, bj);
                // Points whose x value is 0.03 or less are dropped, except in the first and last
                // rows, so the endpoints used for the slope always remain.
                IEnumerable<Tuple<int, int>> filteredPath = ommitZeroXVals
                    ? path.Where((v, i) => _xArr[v.Item1] > 0.03 || v.Item1 == 0 || v.Item1 == _xLen - 1)
                    : path;
                _basePaths.Add(filteredPath.ToArray());
            }
        }

        private (int, int) GetJRangeBot()
        {
            double botRatioStart = _midRatio - _deltaRatio;
            double botRatioEnd = _midRatio + _deltaRatio;
            int rangeLen = _xLen - 1;
            // For _xLen 11 and a slope range of 0.8..1.2, this gives end offsets 8 and 12.
            int jStart = (int) Math.Round(rangeLen * botRatioStart);
            int jEnd = (int) Math.Round(rangeLen * botRatioEnd);

            return (jStart, jEnd);
        }

        private void Swap<T>(ref T lhs, ref T rhs)
        {
            T temp;
            temp = lhs;
            lhs = rhs;
            rhs = temp;
        }

        private List<Tuple<int, int>> GetLinePath(int x0, int y0, int x1, int y1)
        {
            List<Tuple<int, int>> linePath = new List<Tuple<int, int>>();
            // This is Bresenham's integer line: a steep line is walked along y by swapping axes.
            // For example, (0,0) to (4,2) yields (0,0), (1,0), (2,1), (3,1), (4,2).
            bool steep = Math.Abs(y1 - y0) > Math.Abs(x1 - x0);

            if (steep)
            {
                Swap(ref x0, ref y0);
                Swap(ref x1, ref y1);
            }

            if (x0 > x1)
            {
                Swap(ref x0, ref x1);
                Swap(ref y0, ref y1);
            }

            int dx = x1 - x0;
            int dy = Math.Abs(y1 - y0);
            int error = dx / 2;
            int yStep = y0 < y1 ? 1 : -1;
            int y = y0;

            for (int x = x0; x <= x1; ++x)
            {
                if (steep)
                {
                    linePath.Add(new Tuple<int, int>(y, x));
                }
                else
                {
                    linePath.Add(new Tuple<int, int>(x, y));
                }

                error -= dy;

                if (error < 0)
                {
                    y += yStep;
                    error += dx;
                }
            }

            return linePath;
        }

        public (int bestStart, double bestRatio) GetCheapestLine()
        {
            double minDist = Double.MaxValue;

            for (int aTopIndex = _topStart; aTopIndex <= _topEnd; ++aTopIndex)
            {
                foreach (Tuple<int, int>[] bp in _basePaths)
                {
                    double ratioDist = 0;
                    int rIdx = 0;

                    foreach ((int x, int y) in bp)
                    {
                        int realY = y + aTopIndex;

                        // rIdx is incremented before the bounds check, so the divisor also counts
                        // the point that ended the walk.
                        rIdx++;

                        if (realY > _yLen - 1)
                        {
                            break;
                        }

                        int startIdx = GetStart(x);
                        // Subtracting the row's band start turns the absolute column into an index
                        // into the banded row.
                        ratioDist += _distances[x][realY - startIdx];
                    }

                    ratioDist /= rIdx;

                    // The strict comparison keeps the first minimum on ties. If _basePaths is
                    // empty (jStart > jEnd), the constructor's topCenter and ratio are returned
                    // unchanged.
                    if (ratioDist < minDist)
                    {
                        minDist = ratioDist;

                        (int startX, int startY) = bp[0];
                        _bestStart = startY + aTopIndex;

                        (int firstX, int firstY) = bp[0];

                        (int lastX, int lastY) = bp[bp.Length - 1];

                        // Slope in y per x, taken from the first and last points of the path. The
                        // names follow the tuple order (x,y).
                        double ratio = (lastY - firstY) / (double)(lastX - firstX);

                        // Because the first and last rows are always kept, this equals bj / (_xLen
                        // - 1); for example, bj 10 with _xLen 11 gives 1.0.
                        _bestRatio = ratio;
                        _bestPath = bp;
                    }
                }
            }

            return (_bestStart, _bestRatio);
        }

        public (double minDist, double ratio, double offset)[] GetCheapestLineHough()
        {
            double startRatio = _midRatio - _deltaRatio;
            double endRatio = _midRatio + _deltaRatio;
            const int numRatios = 50;
            // There are 50 slopes evenly spaced across both ends of the range inclusive; mid 1 and
            // delta 0.2 give a step of 0.4/49.
            double[] ratios = Enumerable.Range(0, numRatios).Select(idx => (double)idx / (numRatios - 1) * (endRatio - startRatio) + startRatio).ToArray();

            int numLines = 0;
            for (int x = 0; x < _xLen; ++x)
            {
                int yStart = GetStart(x);
                int yEnd = GetEnd(x);
                yEnd = Math.Min(yEnd, _yLen - 1);
                int numValues = yEnd - yStart + 1;
                if (numValues > 0)
                {
                    numLines += numValues;
                }
            }

            // The first pass sizes the array for the worst case, where every band cell votes with
            // all 50 slopes. The Take at the end trims the unused tail.
            ValueTuple<double, double, double>[] distanceOffsetsAndRatios = new ValueTuple<double, double, double>[numLines * numRatios];
            int lineCount = 0;
            for (int x = 0; x < _xLen; ++x)
            {
                int yStart = GetStart(x);
                int yEnd = GetEnd(x);
                yEnd = Math.Min(yEnd, _yLen - 1);

                for (int y = yStart; y <= yEnd; ++y)
                {
                    int yOff = y - yStart;
                    double dist = _distances[x][yOff];

                    // Only cells whose distance is at most 0.1 vote. An empty band row never
                    // enters this loop, because yStart then exceeds yEnd.
                    if (dist > 0.1) continue;

                    foreach (double ratio in ratios)
                    {
                        // The offset uses the absolute y index, not the column within the band
                        // (yOff).
                        double offset = x - ratio * y;
                        distanceOffsetsAndRatios[lineCount++] = new ValueTuple<double, double, double>(dist, ratio, offset);
                    }
                }
            }

            return distanceOffsetsAndRatios.Take(lineCount).ToArray();
        }
    }
}
