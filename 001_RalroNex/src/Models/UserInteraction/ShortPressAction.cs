/*
 * A short press, carrying only the inherited start coordinates.
 */
namespace RalroNex.Models.UserInteraction
{
    public class ShortPressAction : UserInteraction
    {
    }
}
