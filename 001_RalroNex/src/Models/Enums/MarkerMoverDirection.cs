/*
 * Direction for moving a marker; Unset is zero and therefore the default value.
 */
#nullable enable

namespace RalroNex.Models.Enums
{
    public enum MarkerMoverDirection
    {
        Unset = 0,
        Left = 1,
        Up = 2,
        Right = 3,
        Down = 4
    }
}
