/*
 * Layout orientation; Horizontal has the implicit value zero and Vertical has one.
 */
#nullable enable

namespace RalroNex.Models.Enums
{
    public enum EnumOrientation
    {
        Horizontal,
        Vertical
    }
}
