/*
 * Two ways to start a drag: Touch or LongPress.
 */
namespace RalroNex.Views.Draggable
{
    public enum DragMode
    {
        Touch,
        LongPress
    }
}
