/*
 * A long press, carrying only the start coordinates from UserInteraction.
 */
namespace RalroNex.Models.UserInteraction
{
    public class LongPressAction : UserInteraction
    {
    }
}
