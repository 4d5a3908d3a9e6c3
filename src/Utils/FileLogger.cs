/*
 * Appends timestamped, type-tagged lines to a text log file whose path defaults to a relative name
 * and can be replaced through Initialize. Each public method builds a message and hands it to one
 * of two WriteLog overloads, which open the file in append mode for each entry and close it right
 * after. Write failures are caught and printed to the console instead of being thrown.
 */
using System;
using System.IO;
namespace ExamDesktopApp.Utils
{
    public static class FileLogger
    {
        /// <summary>
        /// A relative name resolves against the process's current working directory.
        /// </summary>
        private static string _logFilePath = "AppLog.txt"; // Path to the log file

        /// <summary>
        /// Only entries written after this call go to the new path; nothing is moved or checked
        /// here.
        /// </summary>
        public static void Initialize(string logFilePath)
        {
            _logFilePath = logFilePath;
        }

        public static void LogInfo(string message)
        {
            WriteLog("INFO", message);
        }

        public static void LogWarning(string message)
        {
            WriteLog("WARNING", message);
        }

        public static void LogError(string message)
        {
            WriteLog("ERROR", message);
        }
        public static void LogException(Exception ex)
        {
            // The stack trace follows a line break, so one exception entry spans several lines.
            string message = ex.Message + System.Environment.NewLine + ex.StackTrace;
            WriteLog("EXCEPTION", message);
        }
        public static void LogException(Exception ex, string description)
        {
            string message = ex.Message + System.Environment.NewLine + ex.StackTrace;
            WriteLog("EXCEPTION", description, message);
        }
        private static void WriteLog(string logType, string message)
        {
            try
            {
                // Open the log file in append mode and write the log message
                using (StreamWriter writer = new StreamWriter(_logFilePath, true))
                {
                    writer.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{logType}] {message}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to write to log file: " + ex.Message);
            }
        }
        private static void WriteLog(string logType, string description, string message)
        {
            try
            {
                // Open the log file in append mode and write the log message
                using (StreamWriter writer = new StreamWriter(_logFilePath, true))
                {
                    // The description sits in its own brackets after the type tag, for example
                    // "[EXCEPTION] [Error sending heartbeat:]" followed by the message.
                    writer.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{logType}] [{description}] {message}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to write to log file: " + ex.Message);
            }
        }
    }
}
