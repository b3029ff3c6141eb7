/*
 * Looks up a trace's position, which is null when there is none, and converts positions to
 * latitude and longitude for a coordinate reference.
 */
#nullable enable

using System.Collections.Generic;
using RalroNex.Models;

namespace RalroNex.Interfaces
{
    /// <summary>
    /// IPositions interface
    /// </summary>
	public interface IPositions
    {
        Position? GetTracePosition(int traceNr);

        List<GpsPoint> ToLatLong(CoordinateReference coordinateRef);
    }
}
