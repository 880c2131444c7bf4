// Stand-in for ServerPlatform's HelperPro message helper: HelperPro.Info.Show puts a status
// message in a small window at the bottom right of the screen that does not take the focus or
// stop the caller; with autoClose it closes by itself after a few seconds, else on a click.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace ServerPlatform
{
    public static class HelperPro
    {
        public static InfoHelper Info { get; } = new InfoHelper();
    }

    public class InfoHelper
    {
        private static readonly TimeSpan ShowTime = TimeSpan.FromSeconds(3);

        public void Show(string message, bool autoClose)
        {
            Window window = new Window
            {
                Content = new TextBlock { Text = message, Margin = new Thickness(16, 10, 16, 10), Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, MaxWidth = 360 },
                Background = new SolidColorBrush(Color.FromArgb(0xE0, 0x30, 0x30, 0x30)),
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.WidthAndHeight,
                ShowInTaskbar = false,
                ShowActivated = false,
                Topmost = true,
            };
            window.MouseLeftButtonUp += (s, e) => window.Close();
            window.Loaded += (s, e) =>
            {
                Rect area = SystemParameters.WorkArea;
                window.Left = area.Right - window.ActualWidth - 12;
                window.Top = area.Bottom - window.ActualHeight - 12;
            };
            if (autoClose)
            {
                DispatcherTimer timer = new DispatcherTimer { Interval = ShowTime };
                timer.Tick += (s, e) =>
                {
                    timer.Stop();
                    window.Close();
                };
                timer.Start();
            }
            window.Show();
        }
    }
}
