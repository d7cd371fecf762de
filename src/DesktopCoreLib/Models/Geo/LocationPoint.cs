/*
 * A plain latitude and longitude pair, and the parameterless constructor leaves both at 0.
 */
namespace DesktopCoreLib.Models.Geo
{
    public class LocationPoint
    {
        public LocationPoint()
        {
        }

        public LocationPoint(double lat, double lon)
        {
            Lat = lat;
            Lon = lon;
        }

        public double Lat { get; set; }
        public double Lon { get; set; }
    }
}
