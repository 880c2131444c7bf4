using System.Windows;
using System.Windows.Media;
using GMap.NET.WindowsPresentation;

namespace TorvaVex
{
    /// <summary>
    /// A circle fence on the map: the outline of a circle of the given diameter (pixels) drawn
    /// centred on its marker's position.
    /// </summary>
    public class CircleVisual : FrameworkElement
    {
        private readonly Pen pen;

        public CircleVisual(GMapMarker marker, double diameter, Brush stroke)
        {
            pen = new Pen(stroke, 2);
            Width = diameter;
            Height = diameter;
            IsHitTestVisible = false;
            marker.Offset = new Point(-diameter / 2, -diameter / 2);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            drawingContext.DrawEllipse(null, pen, new Point(Width / 2, Height / 2), Width / 2, Height / 2);
        }
    }
}
