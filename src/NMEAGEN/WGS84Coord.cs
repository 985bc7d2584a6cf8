/*
 * Plain mutable coordinate holders. WebUI reads latitude and longitude from WGS84Coord when it
 * sends lanes and routes to the map.
 */
namespace NMEAGEN
{
    /// <summary>
    /// Values are stored as given, with no range check, so out-of-range degrees reach the map
    /// unchanged.
    /// </summary>
    public class WGS84Coord
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }

        public WGS84Coord(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }
    }

    public class UTMCoord
    {
        public double Easting { get; set; }
        public double Northing { get; set; }

        public UTMCoord(double easting, double northing)
        {
            Easting = easting;
            Northing = northing;
        }
    }
    public class GPSCoord
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }

        public GPSCoord(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }
    }

}
