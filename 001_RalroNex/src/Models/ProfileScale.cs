/*
 * Groups a scale factor with vertical and horizontal position values.
 */
namespace RalroNex.Models
{
    public class ProfileScale 
    {
        public double ScaleFactor { get; set; }

        public double VerticalPosition { get; set; }

        public double HorizontalPosition { get; set; }
    }
}
