using MoreLinq;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using TouchTracking;

namespace RalroNex.Services.Utils
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// Small delta closeness check
        /// </summary>
        public static bool IsClose(this TouchTrackingPoint current, TouchTrackingPoint previous, float delta)
        {
            // Strict bounds form an open square of half-width delta, not a circle. A delta of zero
            // or less never matches, and a point exactly delta away counts as not close.
            return (current.X < previous.X + delta) && (current.X > previous.X - delta) &&
                   (current.Y < previous.Y + delta) && (current.Y > previous.Y - delta);
        }

        /// <summary>
        /// Small delta closeness check
        /// </summary>
        public static bool IsClose(this SKPoint current, SKPoint previous, float delta)
        {
            return (current.X < previous.X + delta) && (current.X > previous.X - delta) &&
                   (current.Y < previous.Y + delta) && (current.Y > previous.Y - delta);
        }

        /// <summary>
        /// Organizes the missed CSM Ids into batches of 100 items and cluster the items if they fall within the same range, to reduce the number of items
        /// </summary>
        public static List<uint[]> GetMissedBatches(this uint[] source)
        {
            // Batching happens before de-duplication and sorting, so ranges never span two batches
            // of 100 input items, and a repeated id in two batches can appear twice.
            var batches = source.Batch(100);
            var missBatches = new List<uint[]>();
            foreach (var batch in batches)
            {
                List<uint[]> clusteredBatch = batch
                    .Distinct()
                    .OrderBy(x => x)
                    .GroupAdjacentBy((x, y) => x + 3 >= y)
                    .Select(g => new uint[] { g.First(), g.Last() })
                    .ToList();
                foreach (var item in clusteredBatch)
                    missBatches.Add(item);
            }

            return missBatches;
        }
        /// <summary>
        /// Splits a sequence wherever predicate(previous, current) is false. It compares each
        /// element with its immediate predecessor, not with the group start. Empty input yields no
        /// groups.
        /// </summary>
        public static IEnumerable<IEnumerable<T>> GroupAdjacentBy<T>(this IEnumerable<T> source, Func<T, T, bool> predicate)
        {
            using (var e = source.GetEnumerator())
                if (e.MoveNext())
                {
                    var list = new List<T> { e.Current };
                    var previous = e.Current;
                    while (e.MoveNext())
                    {
                        if (predicate(previous, e.Current))
                            list.Add(e.Current);
                        else
                        {
                            // The yielded list is never mutated afterwards, because a fresh list
                            // replaces it.
                            yield return list;
                            list = new List<T> { e.Current };
                        }
                        previous = e.Current;
                    }
                    yield return list;
                }
        }
        /// <summary>
        /// Records index and value at each point where the slope switches between rising and not
        /// rising. This covers both turning directions, plus the first index if the data starts
        /// rising (rising starts false). A list with fewer than 2 items returns empty.
        /// </summary>
        public static IList<(int position, int level)> IntPeakDet(this IList<int> vector, int triggerDelta)
        {
            var rising = false;
            List<(int, int)> maximums = new List<(int, int)>();

            var length = vector.Count - 1;
            for (var i = 0; i < length; i++)
            {
                var a = vector[i];
                var b = vector[i + 1];
                var wasRising = rising;
                rising = a < b;
                if (rising != wasRising)
                {
                    // Math.Abs(int.MinValue) would throw OverflowException, so that value is
                    // nudged by one first. The level must strictly exceed triggerDelta in
                    // magnitude to be recorded.
                    if (Math.Abs(a == int.MinValue ? a + 1 : a) > triggerDelta)
                        maximums.Add((i, a));
                }
            }

            return maximums;
        }
    }
}
