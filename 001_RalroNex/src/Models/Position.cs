/*
 * A mutable 3D point with small vector helpers that return a new Position instead of changing this
 * one. It also converts points to GPS points through a geo-reference.
 */
using System;
using RalroNex.Interfaces;
using RalroNex.Services.Utils;
using RalroNex.Utils;
using RalroNex.Models.Enums;

namespace RalroNex.Models
{
    public class Position : IPosition
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public Position() { }
        /// <summary>
        /// The three coordinates are copied out of the Geometry, so later edits to either object do
        /// not affect the other.
        /// </summary>
        public Position( Geometry geometry)
        {
            X = geometry.XPos;
            Y = geometry.YPos;
            Z = geometry.ZPos;
        }
        public Position Copy()
        {
            return new Position { X = X, Y = Y, Z=Z };
        }
        public Position Multiply(Double val)
        {
            return new Position { X = (X * val), Y = (Y * val), Z = (Z * val) };
        }
        public Position Add(Position pos)
        {
            return new Position { X = (X + pos.X), Y = (Y + pos.Y), Z = (Z + pos.Z) };
        }
        public Double XYDistanceTo(Position pos)
        {
            // Z is set to zero so height is ignored; for example, (0,0,5) to (3,4,0) gives 5.
            return (new Position { X = X-pos.X, Y=Y-pos.Y, Z=0 }).Norm();
        }
        public Double XYNorm()
        {
            return Math.Sqrt(X * X + Y * Y);
        }
        public Double Norm()
        {
            return Math.Sqrt(X * X + Y * Y + Z * Z); 
        }

        /// <summary>
        /// Converts the position to a GpsPoint using the given geo-reference
        /// </summary>
        public GpsPoint AsGpsPoint(GeoReference geoRef)
        {
            return Helpers.GetGpsPointFromPosition(this, geoRef);
        }

        /// <summary>
        /// Subtracts the draw-offset, then converts to Gps-Point using the given geo-reference
        /// </summary>
        public GpsPoint AsDrawableGpsPoint(CoordinateReference reference)
        {
            // The draw offset is subtracted only when one is set, and a missing GeoReference falls
            // back to Globals.FAKE_GEOREF.
            return Helpers.GetGpsPointFromPosition((reference.CoordinateOffset != null) ? ApplyOffset(reference.CoordinateOffset) : this, reference.GeoReference ?? Globals.FAKE_GEOREF);
        }

        /// <summary>
        /// Subtracts the draw-offset
        /// </summary>
        public Position ApplyOffset(CoordinateOffset offset)
        {
            // Only X and Y shift and Z is kept; for example, (10,5,2) with offset (3,1) becomes
            // (7,4,2).
            return Add(new Position { X = -offset.X, Y = -offset.Y, Z=0 });
        }
    }
}
