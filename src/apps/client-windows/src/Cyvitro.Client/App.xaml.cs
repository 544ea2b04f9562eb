using System.Windows;

namespace Cyvitro.Client;

public partial class App : Application
{
    /// <summary>
    /// Startup arguments reach MainWindow, which reads a pending game slug from them.
    /// </summary>
    private void App_Startup(object sender, StartupEventArgs e) => new MainWindow(e.Args).Show();
}
