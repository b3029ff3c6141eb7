/*
 * Drag directions: All, or only Vertical or Horizontal movement.
 */
namespace RalroNex.Views.Draggable
{
    public enum DragDirectionType
    {
        All,
        Vertical,
        Horizontal
    }
}
