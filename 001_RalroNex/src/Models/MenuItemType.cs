/*
 * Names the destinations a menu entry can represent.
 */
namespace RalroNex.Models
{
    public enum MenuItemType
    {
        HomeView,
        Settings,
        About,
        Measurement,
        GridMeasurement,
        Logs,
        HelpAndSupport
    }
}
