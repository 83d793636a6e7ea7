/*
 * Initializes the shared app info and log, exits with code 1 if BelsaVia.startup.check fails, and
 * otherwise builds and shows the main window, where the command-line work runs.
 */
using System.Windows;

namespace vList
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            DalsaVia.appInfo.rt = new RevitCmdNameSpace.RevitInfo();
            BelsaVia.log.init($"{configNameSpace.config_vList.title}ImportExport");
            if (!BelsaVia.startup.check())
            {
                // Exit code 1 reports the failed check to the launching process, and no window is
                // created.
                Application.Current.Shutdown(1);
                return;
            }
            MainWindow window = new MainWindow();
            window.Visibility = Visibility.Hidden;
            window.Show();
        }

    }
}
