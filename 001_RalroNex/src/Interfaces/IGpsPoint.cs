/*
 * Internal contract for a geographic point whose elevation is nullable and may be absent.
 */
#nullable enable


namespace RalroNex.Interfaces
{
    interface IGpsPoint
    {
        double Latitude { get; set; }

        double Longitude { get; set; }

        double? Elevation { get; set; }
    }
}
