#nullable enable

namespace RalroNex.Models.Enums
{
    /// <summary>
    /// Enumerates the types of projects we have (undefined, 2D or 3D)
    /// </summary>
    public enum ProjectType
    {
        /// <summary>
        /// The default is Undefined, meaning no project type has been set.
        /// </summary>
        Undefined = 0,
        Project2D = 1,
        Project3D = 2
    }
}
