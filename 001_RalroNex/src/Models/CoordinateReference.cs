namespace RalroNex.Models
{
    public class CoordinateReference
    {
        /// <summary>
        /// When null, positions stay in raw longitude/latitude (see CorFileItems).
        /// </summary>
        public GeoReference GeoReference { get; set; }      // Reference in Lat/Lon and Rotation
        public CoordinateOffset CoordinateOffset { get; set; }      // Reference in X/Y

        public CoordinateReference()
        {
            GeoReference = null;
            CoordinateOffset = null;
        }
    }
}
