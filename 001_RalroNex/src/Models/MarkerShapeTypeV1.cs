#nullable enable


namespace RalroNex.Models
{
    // NOTE: DO NOT MODIFY 
    // these enums are required in order to preserve the lagacy marker or ma2 file formats
    // which which do not specify the enum type as additional named property (but rely on the
    // exact numbers defined here).
    // See TA011 in SW Architecture

    /// <summary>
    /// Legacy MarkerShapeType enumerator supported for importiong legacy .marker
    /// and .ma2  files
    /// </summary>
    public enum MarkerShapeTypeV1 : int
    {
        // NOTE: DO NOT CHANGE 
        Square,
        /// <summary>
        /// Values are implied by position, from Square 0 to Triangle 4, and legacy files store
        /// those numbers, so do not reorder.
        /// </summary>
        Circle,
        Disk,
        Plus,
        Triangle
    }
}
