/*
 * Implicit values run from HomeView at zero to Operations at seven, so reordering members changes
 * their numbers.
 */
#nullable enable

namespace RalroNex.Models.Enums
{
    /// <summary>
    /// Types of views
    /// </summary>
    public enum MenuItemType
    {
        HomeView,
        Settings,
        About,
        Measurement,
        GridMeasurement,
        Logs,
        HelpAndSupport,
        Operations
    }
}
