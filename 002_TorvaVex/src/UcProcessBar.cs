using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;

namespace TorvaVex
{
    /// <summary>
    /// The main window's progress overlay: the step running, its percentage on a bar that moves
    /// to each new value, and the time the run has taken.
    /// </summary>
    public class UcProcessBar : UserControl
    {
        private readonly TextBlock text = new TextBlock { Margin = new Thickness(4, 0, 4, 0) };
        private readonly ProgressBar bar = new ProgressBar { Width = 200, Height = 14, Minimum = 0, Maximum = 100 };
        private readonly Stopwatch elapsed = Stopwatch.StartNew();
        private string workName = "";
        private double progressPercent;

        public UcProcessBar()
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(text);
            panel.Children.Add(bar);
            Content = panel;
        }

        public string WorkName
        {
            get { return workName; }
            set { workName = value; ShowText(); }
        }

        public double ProgressPercent
        {
            get { return progressPercent; }
            set { progressPercent = value; ShowText(); }
        }

        /// <summary>The bar moves to the value over 0.3 s.</summary>
        public double ProgressValue
        {
            get { return bar.Value; }
            set { bar.BeginAnimation(RangeBase.ValueProperty, new DoubleAnimation(value, TimeSpan.FromSeconds(0.3))); }
        }

        /// <summary>Ends a run: the bar goes back to 0 and the time counts from now.</summary>
        public void ResetTimer()
        {
            bar.BeginAnimation(RangeBase.ValueProperty, null);
            bar.Value = 0;
            elapsed.Restart();
        }

        private void ShowText()
        {
            text.Text = string.Format("{0} {1:0}% ({2:0} s)", workName, progressPercent, elapsed.Elapsed.TotalSeconds);
        }
    }
}
