/*
 * Results a marker mover can report: confirm, cancel, direction, or none.
 */
namespace RalroNex.Views.Profile
{
    public enum MarkerMoverAction
    {
        Ok,
        Cancel,
        Direction,
        None
    }
}
