// Stand-in for GMap.NET's WPF GMapControl. It draws no tiles: it keeps the view (Position at the
// centre, Zoom), converts between its own pixels and latitude/longitude with the Web-Mercator
// projection (256-pixel world at zoom 0), places the shapes of its Markers, and pans the view while
// DragButton is held.
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using GMap.NET.MapProviders;

namespace GMap.NET.WindowsPresentation
{
    /// <summary>
    /// Keeps the view as a centre point and a zoom level and converts between lat/lng and local
    /// pixels through a world-pixel projection. Changes to Markers add or remove each marker's
    /// shape as a child and set its Map. Setting Position or Zoom, or resizing, rebuilds every
    /// polygon outline and re-arranges the children. Polygons are laid over the whole control;
    /// other markers are placed at their projected point plus Offset. A drag with DragButton moves
    /// the centre by the mouse's movement in world pixels.
    /// </summary>
    public class GMapControl : Panel
    {
        private const double TileSize = 256;
        private const double MaxLatitude = 85.05112878;

        private PointLatLng position;
        private double zoom;
        private bool showCenter = true;
        private Point dragStart;
        private Point dragCenterPixel;
        private bool isDragging;

        public GMapControl()
        {
            Background = Brushes.Gainsboro;
            ClipToBounds = true;
            MinZoom = 2;
            MaxZoom = 17;
            zoom = MinZoom;
            DragButton = MouseButton.Right;
            Markers = new ObservableCollection<GMapMarker>();
            Markers.CollectionChanged += Markers_CollectionChanged;
        }

        public GMaps Manager
        {
            get { return GMaps.Instance; }
        }

        /// <summary>
        /// Folder of the tile cache. No tiles are loaded, so nothing is written there.
        /// </summary>
        public string CacheLocation { get; set; }

        /// <summary>
        /// Kept but never read in this stub: no tiles are loaded, and the projection is always
        /// Web-Mercator whichever provider is set, unlike GMap.NET, where the provider supplies
        /// both the tiles and the projection.
        /// </summary>
        public GMapProvider MapProvider { get; set; }

        public int MinZoom { get; set; }

        public int MaxZoom { get; set; }

        /// <summary>
        /// Zoom level, kept within MinZoom..MaxZoom.
        /// </summary>
        public double Zoom
        {
            get { return zoom; }
            set
            {
                zoom = Math.Max(MinZoom, Math.Min(MaxZoom, value));
                UpdateMarkers();
            }
        }

        /// <summary>
        /// Draws a cross at the centre of the view.
        /// </summary>
        public bool ShowCenter
        {
            get { return showCenter; }
            set
            {
                showCenter = value;
                InvalidateVisual();
            }
        }

        /// <summary>
        /// The point at the centre of the view.
        /// </summary>
        public PointLatLng Position
        {
            get { return position; }
            set
            {
                position = value;
                UpdateMarkers();
            }
        }

        public MouseButton DragButton { get; set; }

        public ObservableCollection<GMapMarker> Markers { get; private set; }

        public PointLatLng FromLocalToLatLng(int x, int y)
        {
            Point center = ToWorldPixel(position);
            return FromWorldPixel(new Point(center.X + x - ActualWidth / 2, center.Y + y - ActualHeight / 2));
        }

        internal Point FromLatLngToLocal(PointLatLng point)
        {
            Point center = ToWorldPixel(position);
            Point p = ToWorldPixel(point);
            return new Point(p.X - center.X + ActualWidth / 2, p.Y - center.Y + ActualHeight / 2);
        }

        /// <summary>
        /// Rebuilds the polygon's outline from its Points at the current view.
        /// </summary>
        public void RegenerateShape(GMapPolygon polygon)
        {
            Path path = polygon.Shape as Path;
            if (path == null)
            {
                path = new Path { Stroke = Brushes.MidnightBlue, StrokeThickness = 2, Fill = new SolidColorBrush(Color.FromArgb(0x40, 0x00, 0x00, 0xFF)), IsHitTestVisible = false };
                polygon.Shape = path;
            }
            PathFigure figure = new PathFigure { IsClosed = true, IsFilled = true };
            if (polygon.Points.Count > 0)
            {
                figure.StartPoint = FromLatLngToLocal(polygon.Points[0]);
                foreach (PointLatLng p in polygon.Points.Skip(1))
                {
                    figure.Segments.Add(new LineSegment(FromLatLngToLocal(p), true));
                }
            }
            path.Data = new PathGeometry(new[] { figure });
            InvalidateArrange();
        }

        internal void ReplaceShape(UIElement oldShape, UIElement newShape)
        {
            if (oldShape != null)
            {
                Children.Remove(oldShape);
            }
            if (newShape != null && !Children.Contains(newShape))
            {
                Children.Add(newShape);
            }
        }

        private void Markers_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                Children.Clear();
            }
            if (e.OldItems != null)
            {
                foreach (GMapMarker marker in e.OldItems)
                {
                    // The same marker may stand in the list twice; its shape stays while one is left.
                    if (!Markers.Contains(marker))
                    {
                        marker.Map = null;
                        ReplaceShape(marker.Shape, null);
                    }
                }
            }
            if (e.NewItems != null)
            {
                foreach (GMapMarker marker in e.NewItems)
                {
                    marker.Map = this;
                    if (marker is GMapPolygon polygon)
                    {
                        RegenerateShape(polygon);
                    }
                    ReplaceShape(null, marker.Shape);
                }
            }
            InvalidateArrange();
        }

        private void UpdateMarkers()
        {
            foreach (GMapPolygon polygon in Markers.OfType<GMapPolygon>().Distinct().ToList())
            {
                RegenerateShape(polygon);
            }
            InvalidateArrange();
            InvalidateVisual();
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            foreach (UIElement child in Children)
            {
                child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            }
            return new Size(double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width,
                            double.IsInfinity(availableSize.Height) ? 0 : availableSize.Height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            foreach (GMapMarker marker in Markers.Distinct())
            {
                if (marker.Shape == null || !Children.Contains(marker.Shape))
                {
                    continue;
                }
                if (marker is GMapPolygon)
                {
                    // The outline is already in local pixels.
                    marker.Shape.Arrange(new Rect(finalSize));
                }
                else
                {
                    Point p = FromLatLngToLocal(marker.Position);
                    marker.Shape.Arrange(new Rect(new Point(p.X + marker.Offset.X, p.Y + marker.Offset.Y), marker.Shape.DesiredSize));
                }
            }
            return finalSize;
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            UpdateMarkers();
        }

        /// <summary>
        /// Only the optional centre cross is drawn here; GMap.NET paints the map tiles at this
        /// step, so the background stays a plain grey fill.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            if (showCenter)
            {
                Pen pen = new Pen(Brushes.Red, 1);
                double x = ActualWidth / 2;
                double y = ActualHeight / 2;
                dc.DrawLine(pen, new Point(x - 10, y), new Point(x + 10, y));
                dc.DrawLine(pen, new Point(x, y - 10), new Point(x, y + 10));
            }
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            // A marker that took the mouse (e.g. to be dragged) keeps it; the map is not panned then.
            if (e.ChangedButton == DragButton && Mouse.Captured == null && CaptureMouse())
            {
                isDragging = true;
                dragStart = e.GetPosition(this);
                dragCenterPixel = ToWorldPixel(position);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (isDragging && IsMouseCaptured)
            {
                Point p = e.GetPosition(this);
                Position = FromWorldPixel(new Point(dragCenterPixel.X - (p.X - dragStart.X), dragCenterPixel.Y - (p.Y - dragStart.Y)));
            }
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            if (isDragging && e.ChangedButton == DragButton)
            {
                isDragging = false;
                ReleaseMouseCapture();
            }
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            isDragging = false;
        }

        /// <summary>
        /// Web-Mercator: the point's pixel in the whole world map at the current zoom.
        /// </summary>
        private Point ToWorldPixel(PointLatLng point)
        {
            double size = TileSize * Math.Pow(2, zoom);
            double lat = Math.Max(-MaxLatitude, Math.Min(MaxLatitude, point.Lat));
            double sinLat = Math.Sin(lat * Math.PI / 180);
            double x = (point.Lng + 180) / 360 * size;
            double y = (0.5 - Math.Log((1 + sinLat) / (1 - sinLat)) / (4 * Math.PI)) * size;
            return new Point(x, y);
        }

        private PointLatLng FromWorldPixel(Point pixel)
        {
            double size = TileSize * Math.Pow(2, zoom);
            double lng = pixel.X / size * 360 - 180;
            double lat = 90 - 360 * Math.Atan(Math.Exp(-(0.5 - pixel.Y / size) * 2 * Math.PI)) / Math.PI;
            return new PointLatLng(lat, lng);
        }
    }
}
