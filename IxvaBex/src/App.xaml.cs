using System.Windows;

namespace IxvaBex
{
    /// <summary>
    /// The program's entry point. It lives on in the tray with no main window until it exits
    /// itself.
    /// </summary>
    public partial class App : Application
    {
        void OnStartup(object sender, StartupEventArgs e)
        {
            new TrayApplicationContext().MainInitialization();
        }
    }
}
