/*
 * Access levels with explicit values rising from Standard at 0 to Developer at 2.
 */
#nullable enable

namespace RalroNex.Models.Enums
{
    public enum SecurityLevels
    {
        Standard = 0,
        Operations = 1,
        Developer = 2
    }
}
