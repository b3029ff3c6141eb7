/*
 * Holds a position change along the X and Y axes.
 */
namespace RalroNex.Models.UserInteraction
{
    public class AxisScale
    {
        public double XPosChange { get; set; }
        public double YPosChange { get; set; }
    }
}
