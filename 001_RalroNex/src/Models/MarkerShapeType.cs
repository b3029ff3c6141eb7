namespace RalroNex.Models
{
    /// <summary>
    /// enum Shape : uint32
    /// {
    ///     SQUARE,
    ///     CIRCLE,
    ///     DISK,
    ///     PLUS,
    ///     TRIANGLE
    /// };    
    /// </summary>
    public enum MarkerShapeType
    {
        /// <summary>
        /// Values follow declaration order from zero, so reordering members changes stored numbers.
        /// </summary>
        SQUARE,
        CIRCLE,
        DISK,
        PLUS,
        TRIANGLE
    }
}
