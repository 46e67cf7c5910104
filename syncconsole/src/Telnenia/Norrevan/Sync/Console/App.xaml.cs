/*
 * On startup, shows any unhandled exception in a message box, moves the working directory to the
 * executable's folder, and exits if another process has the same name; otherwise it creates and
 * shows the main window.
 */
using System.Windows;
namespace Telnenia.Norrevan.Sync.Console
{
    public partial class App
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            System.AppDomain.CurrentDomain.UnhandledException += (sender, exc) =>
            {
                System.Windows.MessageBox.Show(exc.ExceptionObject.ToString());

            };
            var current = System.Diagnostics.Process.GetCurrentProcess();
            System.Environment.CurrentDirectory = System.IO.Path.GetDirectoryName(current.MainModule.FileName);
            // The count includes this process, so more than one means another copy is running.
            if (System.Diagnostics.Process.GetProcessesByName(current.ProcessName).Length > 1)
            {
                MessageBox.Show($"A Aplicação ja está aberta.");
                App.Current.Shutdown();
                return;
            }
            // Runs only after the duplicate check, so a second copy never reaches the base startup
            // or creates a window.
            base.OnStartup(e);
            MainWindow wnd = new MainWindow();
            App.Current.MainWindow = wnd;
            wnd.Show();

        }


    }
}
