/*
 * Screen layout choice; Mixed is zero and therefore the default value.
 */
#nullable enable

namespace RalroNex.Models.Enums
{
    public enum ScreenSplit
    {
        Mixed,
        Profile,
        Map
    }
}
