using ExamDesktopApp.Utils;
using System;
using System.Windows;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ExamDesktopApp.Manager
{
    internal class TaskManager
    {
        // Import necessary Windows API for handling the close button
        [DllImport("user32.dll", EntryPoint = "GetSystemMenu")]
        static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll", EntryPoint = "RemoveMenu")]
        static extern bool RemoveMenu(IntPtr hMenu, uint uPosition, uint uFlags);

        [DllImport("user32.dll", EntryPoint = "GetActiveWindow", CharSet = CharSet.Auto)]
        static extern IntPtr GetActiveWindow();

        [DllImport("user32.dll", EntryPoint = "CallWindowProc")]
        static extern IntPtr CallWindowProc(IntPtr lpPrevWndFunc, IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        // Constants for window close and system commands
        private const uint SC_CLOSE = 0xF060;
        private const uint MF_BYCOMMAND = 0x00000000;
        private const uint WM_SYSCOMMAND = 0x0112;

        // Disable the close button (window cannot be closed using the close button)
        public void DisableCloseButton()
        {
            IntPtr windowHandle = GetActiveWindow();
            IntPtr sysMenu = GetSystemMenu(windowHandle, false);
            RemoveMenu(sysMenu, SC_CLOSE, MF_BYCOMMAND);
        }

        // This method intercepts the window messages
        public IntPtr WindowProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam, IntPtr lpPrevWndFunc)
        {
            // Intercept the close message (WM_SYSCOMMAND with SC_CLOSE command)
            if (msg == WM_SYSCOMMAND && (wParam.ToInt32() & 0xFFF0) == SC_CLOSE)
            {
                // Cancel the close operation (just do nothing)
                return IntPtr.Zero;
            }

            // Allow other messages to be handled by the original WndProc
            return CallWindowProc(lpPrevWndFunc, hWnd, msg, wParam, lParam);
        }
        // Disable Task Manager
        public void DisableTaskManager()
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = "reg",
                    Arguments = @"add ""HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\System"" /v DisableTaskMgr /t REG_DWORD /d 1 /f",
                    Verb = "runas", // Request elevated privileges
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                FileLogger.LogException(ex, "Error disabling Task Manager");
                Console.WriteLine("Error disabling Task Manager: " + ex.Message);
            }
        }

        // Enable Task Manager
        public void EnableTaskManager()
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = "reg",
                    Arguments = @"delete ""HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\System"" /v DisableTaskMgr /f",
                    Verb = "runas", // Request elevated privileges
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                FileLogger.LogException(ex, "Error enabling Task Manager:");
                Console.WriteLine("Error enabling Task Manager: " + ex.Message);
            }
        }
    }
}
