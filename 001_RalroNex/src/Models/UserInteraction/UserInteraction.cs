/*
 * Abstract base for gestures, holding the X and Y where the gesture started.
 */
namespace RalroNex.Models.UserInteraction
{
    public abstract class UserInteraction
    {
        public double StartXPosOfUserAction { get; set; }
        public double StartYPosOfUserAction { get; set; }
        protected UserInteraction()
        {
        }
    }
}
