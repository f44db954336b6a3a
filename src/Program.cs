/*
 * Runs the WPF app with MainWindow, and on any unhandled UI-thread exception logs its type, shows
 * a localized message and marks it handled.
 */
using System.Windows;

namespace DrataNex;

public static class Program
{
    [STAThread]
    public static void Main()
    {
        var application = new Application();
        application.DispatcherUnhandledException += (_, e) =>
        {
            LocalStore.Log("ui_error", e.Exception.GetType().Name);
            MessageBox.Show(L.Error(e.Exception), "DrataNex");
            e.Handled = true;
        };
        application.Run(new MainWindow());
    }
}
