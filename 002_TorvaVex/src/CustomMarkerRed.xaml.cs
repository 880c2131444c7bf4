/*
 * Map marker control the user can drag with the left mouse button: pressing captures the mouse,
 * moving while captured converts the pointer position on MainWindow.mapControl to latitude and
 * longitude and stores it on the marker, and releasing lets go. Hovering lifts the marker above
 * others by adding 10000 to its ZIndex, and leaving subtracts the same amount.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GMap.NET.WindowsPresentation;
using TorvaVex;

namespace TorvaVex
{
    /// <summary>
    /// Interaktionslogik für CustomMarkerRed.xaml
    /// </summary>
    public partial class CustomMarkerRed : UserControl
    {
        #region - Private -
        /// <summary>
        /// The GMap marker this control draws; the handlers below change its Offset, Position and
        /// ZIndex.
        /// </summary>
        private GMapMarker Marker;
        private MainWindow MainWindow;
        #endregion
        public CustomMarkerRed(MainWindow window, GMapMarker marker)
        {
            InitializeComponent();
            this.MainWindow = window;
            Marker = marker;

            Loaded += CustomMarkerDemo_Loaded;
            SizeChanged += CustomMarkerDemo_SizeChanged;
            MouseEnter += MarkerControl_MouseEnter;
            MouseLeave += MarkerControl_MouseLeave;
            MouseMove += CustomMarkerDemo_MouseMove;
            MouseLeftButtonUp += CustomMarkerDemo_MouseLeftButtonUp;
            MouseLeftButtonDown += CustomMarkerDemo_MouseLeftButtonDown;
        }
        private void CustomMarkerDemo_Loaded(object sender, RoutedEventArgs e)
        {
            // Freeze is called only when the source allows it, since freezing an unfreezable
            // object throws.
            if (icon.Source.CanFreeze)
            {
                icon.Source.Freeze();
            }
        }

        private void CustomMarkerDemo_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Places the control's bottom centre on the marker's point: a 20x32 control gets an
            // offset of (-10, -32).
            Marker.Offset = new Point(-e.NewSize.Width / 2, -e.NewSize.Height);
        }

        private void CustomMarkerDemo_MouseMove(object sender, MouseEventArgs e)
        {
            // Requiring capture keeps a press that began outside the marker from moving it.
            if (e.LeftButton == MouseButtonState.Pressed && IsMouseCaptured)
            {
                var p = e.GetPosition(MainWindow.mapControl);
                Marker.Position = MainWindow.mapControl.FromLocalToLatLng((int)p.X, (int)p.Y);
            }
        }

        private void CustomMarkerDemo_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!IsMouseCaptured)
            {
                Mouse.Capture(this);
            }
        }

        private void CustomMarkerDemo_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (IsMouseCaptured)
            {
                Mouse.Capture(null);
            }
        }

        private void MarkerControl_MouseLeave(object sender, MouseEventArgs e)
        {
            // Enter and leave must pair up so the ZIndex returns to its starting value.
            Marker.ZIndex -= 10000;
        }

        private void MarkerControl_MouseEnter(object sender, MouseEventArgs e)
        {
            Marker.ZIndex += 10000;
        }
    }
}
