/*
 * Holds one fix from a positioning source, with latitude, longitude, altitude, fix level and
 * timestamp, and provides bearing and move-by-distance math. PseudoFormat switches each
 * calculation between a flat plane and spherical latitude/longitude in degrees. On the flat plane,
 * Longitude acts as the x axis and Latitude as the y axis. Bearings are in radians in both modes,
 * so a result from Bearing can be passed straight to AddDistance. AsGeoRef and AsDrawOffset turn a
 * fix into the reference types that Position uses for GPS output.
 */
using System;
using System.Text;
using RalroNex.Utils;
using static RalroNex.Constants;
using Xamarin.Essentials;
using RalroNex.Models.Enums;

namespace RalroNex.Models
{
    public class PositionData
    {
        public Boolean PseudoFormat { get; set; }
        public DateTime Timestamp { get; set; } // Only used with the Bluetooth Receiver
        public Double Latitude { get; set; }
        public Double Longitude { get; set; }
        public Double Altitude { get; set; }
        public Int32 Fix { get; set; }
        public PositioningSettingType PositionSetting { get; set; } // Only used with DataSimulator, reader currently doesn't get used from other sources
        public PositionData()
        {
            // Both constructors set Timestamp to zero ticks, which is DateTime.MinValue.
            PositionSetting = PositioningSettingType.Undefined;
            Timestamp = new DateTime(0);
        }
        public PositionData(PositioningSettingType type)
        {
            PositionSetting = type;
            Timestamp = new DateTime(0);
        }
        public void UpdatePosition(PositionData updateItem)
        {
            // This copies every measured field but keeps this object's PositionSetting, whereas
            // CopyPosition also copies PositionSetting.
            PseudoFormat = updateItem.PseudoFormat;
            Timestamp = updateItem.Timestamp;
            Latitude = updateItem.Latitude;
            Longitude = updateItem.Longitude;
            Altitude = updateItem.Altitude;
            Fix = updateItem.Fix;
        }
        public static PositionData CopyPosition( PositionData copyItem )
        {
            return new PositionData() {
                PseudoFormat = copyItem.PseudoFormat,
                Timestamp = copyItem.Timestamp,
                Latitude = copyItem.Latitude,
                Longitude = copyItem.Longitude,
                Altitude = copyItem.Altitude,
                Fix = copyItem.Fix,
                PositionSetting = copyItem.PositionSetting,
            };
        }
        
  
        private static void AddDistanceLatLong (ref PositionData positionData, double bearing, double distance)
        {
            // see: http://www.movable-type.co.uk/scripts/latlong.html
            const int EARTH_RADIUS = 6371000; //Mean radius

            // Angular distance in radians; distance must be in metres to match the radius, so 6371
            // m gives 0.001 rad.
            var distanceOverEarthRadius = distance / EARTH_RADIUS;
            double latitudeRads = DegToRad(positionData.Latitude);
            double longitudeRads = DegToRad(positionData.Longitude);

            // These are the great-circle destination formulas, with bearing in radians clockwise
            // from north. The longitude change needs the new latitude, so this line must run
            // first.
            double newLatitudeRads = Math.Asin(Math.Sin(latitudeRads) * Math.Cos(distanceOverEarthRadius) + Math.Cos(latitudeRads) * Math.Sin(distanceOverEarthRadius) * Math.Cos(bearing));
            double newLongitudeRadsOffset = Math.Atan2(Math.Sin(bearing) * Math.Sin(distanceOverEarthRadius) * Math.Cos(latitudeRads), Math.Cos(distanceOverEarthRadius) - Math.Sin(latitudeRads) * Math.Sin(newLatitudeRads));

            // The sum can fall outside [-π, π], and the next step wraps it; for example, 3.5 rad
            // becomes (3.5 + 3π) mod 2π − π ≈ −2.783, which is 3.5 − 2π.
            double newLongitudeRads = longitudeRads + newLongitudeRadsOffset;
            // normalise angle to [-Pi,Pi]
            newLongitudeRads = (newLongitudeRads + 3 * Math.PI) % (2 * Math.PI) - Math.PI;

            positionData.Latitude = RadToDeg(newLatitudeRads);
            positionData.Longitude = RadToDeg(newLongitudeRads);
        }
        public static void AddDistance (ref PositionData positionData, double bearing, double distance, Boolean fInverseDirection = false)
        {
            // Adding π reverses the move; for example, bearing 0 becomes π.
            bearing = fInverseDirection ? bearing + Math.PI : bearing; // Rotate 180 degrees if wanted
            if (positionData.PseudoFormat) // Unity right hand country (bearing calculation in unity is confusing, but is working now like intended)
            {
                // In the flat case, distance is in coordinate units, with sin of the bearing
                // applied to Longitude and cos to Latitude; bearing 0 adds the whole distance to
                // Latitude.
                positionData.Longitude = positionData.Longitude + distance * Math.Sin(bearing);
                positionData.Latitude = positionData.Latitude + distance * Math.Cos(bearing);  
            }
            else // Latitude/Longitude
            {
                // Latitude and Longitude are overwritten in place; Altitude and the other fields
                // stay as they are.
                AddDistanceLatLong(ref positionData, bearing, distance);
            }
        }

        public static double DegToRad(double degValue)
        {
            // For example, 180 degrees gives π radians.
            return (degValue / 360) * 2 * Math.PI;
        }
        public static double RadToDeg(double radValue)
        {
            return (radValue * 360) / (2 * Math.PI);
        }
        private static double BearingLatLong(PositionData positionData, PositionData nextPositionData)
        {
            double lat1 = DegToRad(positionData.Latitude);
            double lat2 = DegToRad(nextPositionData.Latitude);
            double lon1 = DegToRad(positionData.Longitude);
            double lon2 = DegToRad(nextPositionData.Longitude);
            double deltaLon = lon2 - lon1;

            // This is the initial great-circle bearing from the first point to the second; the
            // result stays in Atan2's −π to π range and is not shifted to [0, 2π) as in the flat
            // branch.
            double y = Math.Sin(deltaLon) * Math.Cos(lat2);

            double x = Math.Cos(lat1) * Math.Sin(lat2) - Math.Sin(lat1) * Math.Cos(lat2) * Math.Cos(deltaLon);
            return Math.Atan2(y, x);
        }
        public static double Bearing(PositionData positionData, PositionData nextPositionData)
        {
            if(positionData.PseudoFormat) // right hand (unity) rule
            {
                try
                {
                    // For example, a next point 1 unit further along Longitude alone gives
                    // Atan2(1, 0) = π/2; negative results get 2π added, so the flat bearing lies
                    // in [0, 2π).
                    var bearing = Math.Atan2(nextPositionData.Longitude - positionData.Longitude, nextPositionData.Latitude - positionData.Latitude);
                    if (bearing < 0) bearing += 2 * Math.PI; // Bearing in Unity: Z=0(North), 5/4PI=90° (West), PI=180(South), 3/4 PI=-90(East) -> counterclockwise
                    return bearing;
                }
                catch (Exception)
                {

                    return 0;
                }
            }
            else
            {
                return BearingLatLong(positionData, nextPositionData);
            }
        }
        public GeoReference AsGeoRef()
        {
            return new GeoReference
            {
                Latitude = Latitude,
                Longitude = Longitude,
                Rotation = 0,
                Elevation = Altitude,
            };
        }
        public CoordinateOffset AsDrawOffset()
        {
            // Longitude goes to X and Latitude to Y, matching the axis use of the flat
            // PseudoFormat math.
            return new CoordinateOffset
            {
                X = Longitude,
                Y = Latitude,
            };
        }
        public override String ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            
            String posFormat = PseudoFormat ? "PseudoNMEA" : "NMEA";
            
            stringBuilder.AppendLine("Latitude:  " + Latitude.ToString( "0.0000000" ) );
            stringBuilder.AppendLine("Longitude: " + Longitude.ToString( "0.0000000" ) );
            // Fix must be a valid key into FixNumberToLabel; otherwise the lookup throws and
            // ToString fails.
            stringBuilder.AppendLine( "Fix level: " + Constants.FixNumberToLabel[ Fix ] );
            stringBuilder.AppendLine( "Timestamp: " + DateTimeUtilities.ToDisplayFormat( Timestamp ) );
            if ( Globals.DevelopersMode )
            {
	            stringBuilder.AppendLine( "Format: " + posFormat );
            }
            return stringBuilder.ToString();
        }
    }
}
