/*
 * Describes one grid line: its profile direction, index, trace count and distance interval, all
 * set through the constructor.
 */
using RalroNex.Models.Enums;

namespace RalroNex.Models
{
    public class GridLines
    {
        public ProfileDirection ProfileDirection { get; set; }
        public int LineIndex { get; set; }
        /// <summary>
        /// Trace count is stored as a float, not an int.
        /// </summary>
        public float TraceCount { get; set; }
        public float DistanceInterval { get; set; }
        public GridLines(ProfileDirection profileDirection, int lineIndex, float traceCount, float distanceInterval)
        {
            ProfileDirection = profileDirection;
            LineIndex = lineIndex;
            TraceCount = traceCount;
            DistanceInterval = distanceInterval;
        }
    }
}
