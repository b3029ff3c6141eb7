#nullable enable

namespace RalroNex.Models
{
    // NOTE: DO NOT MODIFY 
    // these enums are required in order to preserve the lagacy marker or ma2 file formats
    // which which do not specify the enum type as additional named property (but rely on the
    // exact numbers defined here).
    //  See TA011 in the SW architecure

    /// <summary>
    /// Legacy MarkerOriginType enumerator supported for importiong legacy
    ///  .marker and .ma2 files
    /// </summary>
    public enum MarkerOriginTypeV1 : int
    {
        /// <summary>
        /// Marker set by a user on a profile (the default)
        /// </summary>
        ObjectMarker = 0,
        /// <summary>
        /// Automatically-set surface dividing marker
        /// </summary>
        SurfaceMarker = 1,
        /// <summary>
        /// Marker recived from an AI
        /// </summary>
        AIMarker = 2
    }
}
