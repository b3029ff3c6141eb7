namespace RalroNex.Models
{
    /// <summary>
    /// enum Origin : uint32
    /// {
    /// USER_OBJECT = 0, SURFACE = 1, AI = 2, MARKERFILE_USER_OBJECT = 3
    /// };
    /// </summary>
    public enum MarkerOriginType
    {
        /// <summary>
        /// Manual
        /// </summary>
        USER_OBJECT,

        /// <summary>
        /// Surface
        /// </summary>
        SURFACE,

        /// <summary>
        /// AI
        /// </summary>
        AI,

        /// <summary>
        /// Manual Quarantine
        /// </summary>
        MARKERFILE_USER_OBJECT
    }
}
