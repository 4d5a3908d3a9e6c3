using System;
using System.Runtime.InteropServices;

namespace ExamDesktopApp
{
    public static class NativeMethods
    {
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool AddClipboardFormatListener(IntPtr hwnd);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool RemoveClipboardFormatListener(IntPtr hwnd);

        public const int WM_CLIPBOARDUPDATE = 0x031D;  // Message received when the clipboard changes

        // Import the OpenClipboard function
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool OpenClipboard(IntPtr hWndNewOwner);

        // Import the EmptyClipboard function
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool EmptyClipboard();

        // Import the CloseClipboard function
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool CloseClipboard();

    }
}
