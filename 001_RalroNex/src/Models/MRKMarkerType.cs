/*
 * Marker type codes with explicit numeric values, so each code stays fixed no matter how the
 * members are ordered.
 */
namespace RalroNex.Models
{
    /// <summary>
    /// CMPGMarker mrk.of.gt_type.mMarkerType=MRKMarkerType::ObjectMarker;
    /// </summary>    
    public enum MRKMarkerType
    {
        SurfaceMarker = 104,
        ObjectMarker = 200
    }
}
