/*
 * A move gesture: the start coordinates from UserInteraction plus stop coordinates. The
 * four-argument constructor sets all four, while the empty one leaves them at zero.
 */
namespace RalroNex.Models.UserInteraction
{
    public class MoveAction : UserInteraction
    {
        public double StopXPosOfUserAction { get; set; }
        public double StopYPosOfUserAction { get; set; }

        public MoveAction() : base()
        { }

        public MoveAction(double startX, double startY, double stopX, double stopY) : base()
        {
            StartXPosOfUserAction = startX;
            StartYPosOfUserAction = startY;
            StopXPosOfUserAction = stopX;
            StopYPosOfUserAction = stopY;
        }
    }
}
