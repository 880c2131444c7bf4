// Stand-in for GMap.NET's PointLatLng: a geographic point, latitude and longitude in degrees.
namespace GMap.NET
{
    public struct PointLatLng
    {
        public PointLatLng(double lat, double lng)
        {
            Lat = lat;
            Lng = lng;
        }

        public double Lat { get; set; }

        public double Lng { get; set; }

        public override string ToString()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{{Lat={0}, Lng={1}}}", Lat, Lng);
        }
    }
}
