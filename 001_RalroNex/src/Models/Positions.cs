/*
 * Keeps two index-aligned lists sorted by Timestamp: raw positions, and processed copies shifted
 * by an antenna offset. The offset is rotated into each point's frame using the travel direction
 * taken from the raw track. AddPos inserts into both lists. ApplyOffset adds the offsets to the
 * processed values, and ReprocessAll first restores those values from raw, so repeated calls do
 * not stack.
 */
using RalroNex.Utils;
using RalroNex.Services.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A class that posesses position data with coordinates and time. It should be able to:
/// 1) Insert a position at its corresponding timestamp location.
/// 2) Return a list of positions wiith coordinates which corresponds to the location of the (sub) antenna.
/// </summary>

namespace RalroNex.Models
{
    public class Positions
    {
        protected List<PositionWithTime> _positionListRaw;
        protected List<PositionWithTime> _positionList;
        protected Position _antennaOffset;
        /// <summary>
        /// This property name is the sort key for OrderBy in the list constructor and for
        /// InsertSorted in AddPos.
        /// </summary>
        protected readonly string sortKeyPropertyName = "Timestamp";
        public Positions()
        {
            _positionList = new List<PositionWithTime>();
            _positionListRaw = new List<PositionWithTime>();
            _antennaOffset = new Position();

        }
        public Positions(List<PositionWithTime> posList) 
        {
            // OrderBy builds a new sorted list, so the caller's list is not reordered; no antenna
            // offset is applied here.
            List<PositionWithTime> tempList = posList.OrderBy(p => p.GetPropertyValue<IComparable>(sortKeyPropertyName)).ToList();
            _positionListRaw = tempList;
            _positionList = GetCopiedPosList(tempList);
            _antennaOffset = new Position();
        }
        /// <summary>
        /// Add new position, may throw error depending on implementation
        /// </summary>
        public virtual PositionWithTime AddPos(PositionWithTime pos)
        {
            // InsertSorted returns the raw-list index; Math.Min clamps it to the processed list
            // length before the processed copy is inserted there.
            int insertedIdx = _positionListRaw.InsertSorted(pos, sortKeyPropertyName);
            var processedPos = pos.Copy();
            ProcessNewPos(processedPos);
            _positionList.Insert(Math.Min(insertedIdx, _positionList.Count), processedPos);
            return processedPos;
        }
        public long TimeOfLatestPositon()
        { 
            return _positionListRaw.LastOrDefault()?.Timestamp ?? 0;
        }
        protected virtual void ProcessNewPos(PositionWithTime processedPos)
        {
            // The direction is taken around the last raw index, which is where a point with the
            // newest timestamp lands.
            ApplyOffsetToPoint(processedPos, _positionListRaw.Count - 1);
        }
        public virtual void ReprocessAll()
        {
            // The reset must come first, because ApplyOffset adds to the current X and Y and would
            // otherwise add the offset twice.
            ResetPositions();
            ApplyOffset(_antennaOffset);
        }
        public int GetLength()
        {
            return _positionList.Count;
        }
        public virtual void ResetTimeStamps()
        {
            var numPoints = GetLength();
            // Both reset methods walk the processed list and read the raw list at the same index,
            // so the two lists must have equal length.
            for (int i = 0; i < numPoints; i++)
            {
                _positionList[i].Timestamp = _positionListRaw[i].Timestamp;
            }
        }
        public virtual void ResetPositions()
        {
            var numPoints = GetLength();
            for(int i=0; i<numPoints; i++)
            {
                _positionList[i].X = _positionListRaw[i].X;
                _positionList[i].Y = _positionListRaw[i].Y;
                _positionList[i].Z = _positionListRaw[i].Z;
            }
        }

        /// <summary>
        /// Convert list of positionWithTime to list of latitude/longitude pairs
        /// </summary>
        /// <param name="coordinateRef">Reference whose geo-reference is used</param>
        public List<GpsPoint> ToLatLong(CoordinateReference coordinateRef)
        {
            return _positionList.GetLatLongfromPositionList(coordinateRef.GeoReference);
        }
        public void ApplyOffset(Position offset)
        {
            _antennaOffset = offset;
            var offsets = GetOffsets();
            for (int i = 0; i < _positionList.Count; i++) {
                _positionList[i].X += offsets[i].X;
                _positionList[i].Y += offsets[i].Y;
            }
        }

        public void ApplyOffsetToPoint( Position point, int idx)
        {
            var dir = GetDirectionAt(idx);
			// When the points on either side are less than 0.01 apart in XY, there is no usable
			// heading, so the point is left unshifted.
			if ( dir.XYNorm() < 0.01 )
			{
				return;
			}
			// For example, a previous point at (0,0) and a next point at (1,0) give dir (−1,0) and
			// ang = π, so the offset is rotated by π/2.
			var ang = Math.Atan2(dir.Y, dir.X);
			var (rotX, rotY) = Helpers.RotateXY(_antennaOffset.X, _antennaOffset.Y, ang - Math.PI / 2);
			point.X += rotX;
			point.Y += rotY;
        }

        private List<Position> GetOffsets()
        {
            var points = GetLength();
            List<Position> offsetList = GetZeroPosList(points);
            for (int i = 0; i < points; i++)
            {
                ApplyOffsetToPoint(offsetList[i], i);
            }
            return offsetList;
        }
        private Position GetDirectionAt(Int32 idx)
        {
            var DIST_THRESH = 0.2;
            var prev = GetPosOverDistThresh(idx, DIST_THRESH, -1);
            var next = GetPosOverDistThresh(idx, DIST_THRESH, +1);
            return GetXYDirection(prev, next);
        }
        private Position GetPosOverDistThresh(Int32 idx, double DIST_THRESH, Int32 step)
        {
            var i = idx;
            var p = _positionListRaw[idx];
            while (i >= 0 && i < _positionListRaw.Count)
            {
                p = _positionListRaw[i];
                // For example, stepping −1 from idx 5: if points 5 and 4 lie within 0.2 of point 5
                // and point 3 is 0.3 away, point 3 is returned. idx must be a valid index.
                if (_positionListRaw[idx].XYDistanceTo(p) > DIST_THRESH) {
                    return p;
                }
                i += step;
            }
            return p; //this version of the function returns the first/last position if the boat is not moving enough to create a meaningful step away from the antenna
        }
        private Position GetXYDirection(Position p1, Position p2)
        {
            return new Position { X = (p1.X - p2.X), Y = (p1.Y - p2.Y), Z = 0 };
        }

        private List<Position> GetZeroPosList(int len)
        {
            // The array starts with null entries, so each one is replaced with a zero Position.
            List<Position> returnList = new Position[len].ToList();
            for (int i = 0; i < len; i++)
            {
                returnList[i] = new Position { X = 0, Y = 0, Z = 0 };
            }
            return returnList;
        }

        private List<PositionWithTime> GetCopiedPosList(List<PositionWithTime> source)
        {
            List<PositionWithTime> copied = new PositionWithTime[source.Count].ToList();
            for(int i=0; i<source.Count;i++)
            {
                // ResetPositions later overwrites these entries from the raw list, so they must be
                // the objects returned by Copy(), not the raw entries themselves.
                copied[i] = source[i].Copy();
            }
            return copied;
        }
    }
}
