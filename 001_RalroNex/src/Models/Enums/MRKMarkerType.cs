/*
 * Marker type codes with explicit, non-sequential values: object 200 and surface 104.
 */
namespace RalroNex.Models.Enums
{
    public enum MRKMarkerType
    {
        ObjectMarker = 200,
        SurfaceMarker = 104

    }
}
