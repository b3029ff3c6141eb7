/*
 * Two vertical scale choices: Time is 0 and Depth is 1.
 */
namespace RalroNex.Models.Enums
{
    public enum VerticalScale
    {
        Time,
        Depth,
    }
}
