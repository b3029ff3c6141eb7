// Stand-in for the Xamarin.Essentials package (its netstandard build only throws off a device):
// Location, a plain position record.
namespace Xamarin.Essentials
{
    public class Location
    {
        public Location(double latitude, double longitude, double altitude)
        {
            Latitude = latitude;
            Longitude = longitude;
            Altitude = altitude;
        }

        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public double? Altitude { get; set; }
    }
}
