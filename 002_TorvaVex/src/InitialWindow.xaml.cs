/*
 * Code-behind for a WPF window with no logic beyond loading its markup.
 */
using System.Windows;
using System.Windows.Controls;


namespace TorvaVex
{
    public partial class InitialWindow : Window
    {
        public InitialWindow()
        {
            // Builds the controls declared in the paired XAML.
            InitializeComponent();
        }
    }
}
