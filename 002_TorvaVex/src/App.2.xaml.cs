using System.Windows;

namespace TorvaVex
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Wired from App.xaml's Startup attribute; without a StartupUri, WPF opens no window
        /// itself.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
        }
    }
}
