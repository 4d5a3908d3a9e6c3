/*
 * Sends unhandled exceptions from any thread and from the WPF dispatcher to one console logger.
 * Dispatcher exceptions are marked handled so the UI loop keeps running, while AppDomain-level
 * exceptions are only logged.
 */
using System;
using System.Windows;

namespace ExamDesktopApp
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // Hook unhandled exception events
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            base.OnStartup(e);
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception, so the as-cast can yield null, which
            // LogError skips.
            LogError(e.ExceptionObject as Exception);
        }

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            LogError(e.Exception);
            e.Handled = true; // Prevent the application from crashing
        }

        private void LogError(Exception ex)
        {
            if (ex != null)
            {
                Console.WriteLine("Unhandled Exception: " + ex.Message + "\n" + ex.StackTrace);
            }
        }
    }
}
