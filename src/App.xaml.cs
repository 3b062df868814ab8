using System.Windows;

namespace MarkupDesk;

public partial class App : Application
{
    /// <summary>
    /// A path on the command line, as the .md association passes it, is opened once the window
    /// shows.
    /// </summary>
    private void Application_Startup(object sender, StartupEventArgs e)
    {
        var window = new MainWindow();
        window.Show();
        if (e.Args.Length > 0) window.OpenFromCommandLine(e.Args[0]);
    }
}
