/*
 * A pinch gesture with X and Y scale factors and a start flag.
 */
namespace RalroNex.Models.UserInteraction
{
    public class PinchAction : UserInteraction
    {
        public double XScale { get; set; }
        public double YScale { get; set; }
        public bool IsStart { get; set; }
    }
}
