/*
 * Repeatedly kills running processes whose names match a configured list. StartMonitoring creates
 * a threading timer whose callback scans every listed name and kills each match, logging any
 * failure to the console and FileLogger. StopMonitoring disposes the timer. The constructor's
 * arguments replace both field defaults.
 */
using System;
using System.Diagnostics;
using System.Threading;
using ExamDesktopApp.Utils;

namespace ExamDesktopApp
{
    class BrowserManager
    {
        private Timer _browserCheckTimer;
        private int interval = 5000;
        private string[] _browsers = { "chrome", "firefox", "msedge", "opera" }; // Browsers to monitor and terminate

        public BrowserManager(int interval, string[] browsers)
        {
            this.interval = interval;
            _browsers = browsers;
        }

        /// <summary>
        /// Due time 0 runs the first scan at once, then every interval milliseconds on a
        /// thread-pool thread; a slow scan does not delay the next tick, so scans can overlap.
        /// </summary>
        public void StartMonitoring()
        {
            // Timer to check at the configured interval
            _browserCheckTimer = new Timer(CheckAndTerminateBrowsers, null, 0, interval);
            Console.WriteLine("Browser monitor started. Checking and terminating browsers...");
        }

        public void StopMonitoring()
        {
            _browserCheckTimer?.Dispose();
            Console.WriteLine("Browser monitor stopped.");
        }

        private void CheckAndTerminateBrowsers(object state)
        {
            foreach (string browser in _browsers)
            {
                Process[] processes = Process.GetProcessesByName(browser);
                foreach (var process in processes)
                {
                    // Errors are caught per process, so a failed Kill, for example one that is
                    // denied or races an exit, still lets the remaining matches be handled.
                    try
                    {
                        if (!process.HasExited)
                        {
                            Console.WriteLine($"Terminating {process.ProcessName} (PID: {process.Id})...");
                            process.Kill();
                            // Blocks this tick's thread until the process is gone, so the
                            // "terminated" line follows a real exit.
                            process.WaitForExit(); // Ensure the process exits
                            Console.WriteLine($"{process.ProcessName} terminated.");
                        }
                        else
                        {
                            Console.WriteLine($"{process.ProcessName} (PID: {process.Id}) has already exited.");
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Error terminating {process.ProcessName}: {ex.Message}");
                        FileLogger.LogException(ex, "Error terminating: ");
                    }
                }
            }
        }
    }
}
