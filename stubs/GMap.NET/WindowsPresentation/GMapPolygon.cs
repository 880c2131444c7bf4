// Stand-in for GMap.NET's WPF GMapPolygon: a marker holding a closed outline of points, which
// GMapControl draws as a Path (see GMapControl.RegenerateShape).
using System.Collections.Generic;

namespace GMap.NET.WindowsPresentation
{
    public class GMapPolygon : GMapMarker
    {
        public GMapPolygon(List<PointLatLng> points)
            : base(points.Count > 0 ? points[0] : new PointLatLng())
        {
            // The points are copied, so the caller may go on changing its own list.
            Points = new List<PointLatLng>(points);
        }

        public List<PointLatLng> Points { get; private set; }
    }
}
