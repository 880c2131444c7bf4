using System.Windows;
using TorvaVex.Functions;

namespace TorvaVex
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Wired from App.xaml's Startup attribute; without a StartupUri, WPF opens no window
        /// itself. The login comes first; the main window follows an accepted login. A language
        /// change in the login or a logout in the main window sets MainWindow.RestartProgram, and
        /// the program starts again at the login.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // The login dialog is the only window for a while; closing it must not end the program.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            bool restart = true;
            while (restart)
            {
                LoginWindow login = new LoginWindow();
                if (login.ShowDialog() == true)
                {
                    string ErrorString;
                    UserManager.GetUserPermission(login.User, out ErrorString);
                    new TorvaVex.MainWindow(login.PortFunction).ShowDialog();
                    // Without a restart, Window_Closing ends the program once it has taken the bike
                    // out of PSP mode; a Shutdown here would cut that short.
                    if (!TorvaVex.MainWindow.RestartProgram)
                        return;
                }
                restart = TorvaVex.MainWindow.RestartProgram;
            }
            Shutdown();
        }
    }
}
