/*
 * Directions for moving a marker. Unset is the default value, because it comes first and equals
 * zero.
 */
namespace RalroNex.Views.Profile
{
    public enum MarkerMoverDirection
    {
        Unset,
        Left,
        Up,
        Right,
        Down
    }
}
