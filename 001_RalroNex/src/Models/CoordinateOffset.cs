/*
 * Holds a reference position as X/Y offsets; both start at zero.
 */
namespace RalroNex.Models
{
    public class CoordinateOffset
    {
        public double X { get; set; }             // X position
        public double Y { get; set; }             // Y position

        public CoordinateOffset()
        {

        }
    }
}
