/*
 * Maps a MarkerShapeType to the icon string used to display it. The constructor picks the string
 * once and stores it together with the shape.
 */
using RalroNex.Models.Enums;

namespace RalroNex.Models
{
    public class MarkerType
    {
        private const string UNDEFINED = "\ue70A";
        private const string TRIANGLE = "\ue709";
        private const string SQUARE = "\ue706";
        private const string CIRCLE = "\ue718";
        private const string DISK = "\ue710";
        private const string PLUS = "\ue708";

        /// <summary>
        /// This is set only in the constructor, so changing MarkerShapeType later does not update
        /// the icon.
        /// </summary>
        public string MarkerIcon { get; set; }
        public MarkerShapeType MarkerShapeType { get; set; }
        public MarkerType(MarkerShapeType markerShapeType)
        {
            MarkerShapeType = markerShapeType;
            switch (markerShapeType)
            {
                case MarkerShapeType.SQUARE:
                    MarkerIcon = SQUARE;
                    break;
                case MarkerShapeType.CIRCLE:
                    MarkerIcon = CIRCLE;
                    break;
                case MarkerShapeType.DISK:
                    MarkerIcon = DISK;
                    break;
                case MarkerShapeType.PLUS:
                    MarkerIcon = PLUS;
                    break;
                case MarkerShapeType.TRIANGLE:
                    MarkerIcon = TRIANGLE;
                    break;
                // Any shape without its own case, including an integer value outside the enum,
                // gets the UNDEFINED icon.
                default:
                    MarkerIcon = UNDEFINED;
                    break;
            }
        }
    }
}
