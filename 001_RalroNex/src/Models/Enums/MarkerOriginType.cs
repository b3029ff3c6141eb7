#nullable enable

namespace RalroNex.Models.Enums
{
    /// <summary>
    /// MarkerOriginType enumerator.
    /// This is only used by MarkerMover and a refactoring is on the bench
    /// to align with other app-owned MarkerOriginTypes.
    /// </summary>
    public enum MarkerOriginType
    {
        /// <summary>
        /// The first three values line up with MarkerOriginTypeV1. MARKERFILE_USER_OBJECT is added
        /// on top.
        /// </summary>
        USER_OBJECT     = 0,
        SURFACE         = 1,
        AI              = 2,
        MARKERFILE_USER_OBJECT = 3
    }
}
