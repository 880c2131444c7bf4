using System.Collections.Generic;
using System.Windows;

namespace TorvaVex
{
    /// <summary>
    /// Shows the reference battery images (name and picture) and hands the chosen name back
    /// through BatteryInputWindow.BatteryModel.
    /// </summary>
    public partial class SelectByPictureWindow : Window
    {
        public SelectByPictureWindow(SortedList<string, byte[]> images)
        {
            InitializeComponent();
            lbImages.ItemsSource = images;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            if (lbImages.SelectedItem == null) return;
            BatteryInputWindow.BatteryModel = ((KeyValuePair<string, byte[]>)lbImages.SelectedItem).Key;
            DialogResult = true;
        }
    }
}
