#nullable enable

namespace RalroNex.Models.Enums
{
    /// <summary>
    /// Enumerates the Profile Directions supported by the view
    /// </summary>
    public enum ProfileDirection
    {
        /// <summary>
        /// Undefined is 0, so a default value means no direction.
        /// </summary>
        Undefined = 0,
        Random = 1,
        Vertical = 2,
        Horizontal = 3
    }
}
