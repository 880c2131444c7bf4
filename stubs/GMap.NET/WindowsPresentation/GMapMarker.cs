// Stand-in for GMap.NET's WPF GMapMarker: a map position carrying a WPF element (Shape),
// drawn by GMapControl at that position moved by Offset, stacked by ZIndex.
using System.Windows;
using System.Windows.Controls;

namespace GMap.NET.WindowsPresentation
{
    public class GMapMarker
    {
        private PointLatLng position;
        private UIElement shape;
        private Point offset;
        private int zIndex;

        public GMapMarker(PointLatLng pos)
        {
            position = pos;
        }

        /// <summary>
        /// The control showing this marker, set when the marker is added to its Markers.
        /// </summary>
        internal GMapControl Map { get; set; }

        public PointLatLng Position
        {
            get { return position; }
            set
            {
                position = value;
                Map?.InvalidateArrange();
            }
        }

        public UIElement Shape
        {
            get { return shape; }
            set
            {
                UIElement old = shape;
                shape = value;
                if (shape != null)
                {
                    Panel.SetZIndex(shape, zIndex);
                }
                if (Map != null && Map.Markers.Contains(this))
                {
                    Map.ReplaceShape(old, shape);
                }
            }
        }

        public Point Offset
        {
            get { return offset; }
            set
            {
                offset = value;
                Map?.InvalidateArrange();
            }
        }

        public int ZIndex
        {
            get { return zIndex; }
            set
            {
                zIndex = value;
                if (shape != null)
                {
                    Panel.SetZIndex(shape, zIndex);
                }
            }
        }
    }
}
