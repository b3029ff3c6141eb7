namespace RalroNex.Models
{
    /// <summary>
    /// Anchor point for converting lat/long into local X/Y.
    /// </summary>
    public class GeoReference
    {
        public double Latitude { get; set; }             // North-South position
        public double Longitude { get; set; }             // East-West position
        public double Elevation { get; set; }             // Height above allowable datum
        public double Rotation { get; set; }             // The "between check points" rotation relative to image pixel orientation

        /// <summary>
        /// Only latitude and longitude are carried over; elevation and rotation are dropped.
        /// </summary>
        public GpsPoint ToGpsPoint()
        {
            return new GpsPoint()
            {
                Latitude = Latitude,
                Longitude = Longitude
            };
        }
    }
}
