using System.Windows;
using Sollaza.MacDrive.MainApp.Services;
using Sollaza.MacDrive.MainApp.UI;

namespace Sollaza.MacDrive.MainApp
{
    public partial class App : Application
    {
        /// <summary>
        /// The first instance shows the main window. A later one hands its command line to the
        /// first and exits.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            if (!SingletonManager.Start(e.Args))
            {
                Shutdown();
                return;
            }

            new MainWindow().Show();
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            SingletonManager.Stop();
        }
    }
}
