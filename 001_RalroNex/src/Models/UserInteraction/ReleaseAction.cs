/*
 * A release gesture, carrying only the inherited start coordinates.
 */
namespace RalroNex.Models.UserInteraction
{
    public class ReleaseAction : UserInteraction
    {
    }
}
