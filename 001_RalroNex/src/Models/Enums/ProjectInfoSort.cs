#nullable enable

namespace RalroNex.Models.Enums
{
    /// <summary>
    /// Enumerates the ways a list of projects might be sorted
    /// </summary>
    public enum ProjectInfoSort
    {
        /// <summary>
        /// Undefined is 0, meaning no sort order.
        /// </summary>
        Undefined = 0,
        ProjectName  = 1,
        Size  = 2,
        ProfileCount  = 3,
        CreateDate = 4,
        Modified = 5
    }
}
