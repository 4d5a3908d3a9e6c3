/*
 * Empties the system clipboard each time its contents change while monitoring is on.
 * StartMonitoring hooks WndProc into the window's message handling through its HwndSource and
 * registers the window as a clipboard listener, so each WM_CLIPBOARDUPDATE reaches ClearClipboard;
 * StopMonitoring removes both using the same window.
 */
using System;
using System.Windows.Interop;
using ExamDesktopApp.Utils;

namespace ExamDesktopApp
{
    public class ClipboardManager
    {
        private HwndSource _source;

        public void StartMonitoring(System.Windows.Window window)
        {
            var windowHandle = new WindowInteropHelper(window).Handle;
            _source = HwndSource.FromHwnd(windowHandle);
            _source.AddHook(WndProc);
            NativeMethods.AddClipboardFormatListener(windowHandle);
            Console.WriteLine("Clipboard monitoring started.");
        }

        public void StopMonitoring(System.Windows.Window window)
        {
            // _source is only set by StartMonitoring, so stopping first just logs; it is never
            // reset, so a repeated stop removes again.
            if (_source != null)
            {
                _source.RemoveHook(WndProc);
                NativeMethods.RemoveClipboardFormatListener(new WindowInteropHelper(window).Handle);
            }
            Console.WriteLine("Clipboard monitoring stopped.");
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == NativeMethods.WM_CLIPBOARDUPDATE)
            {
                ClearClipboard();
                // Marking the message handled keeps later hooks and the window procedure from
                // processing it.
                handled = true;
            }
            return IntPtr.Zero;
        }

        private void ClearClipboard()
        {
            try
            {
                // If another process holds the clipboard open, the clear is skipped for this
                // update without logging.
                if (NativeMethods.OpenClipboard(IntPtr.Zero))
                {
                    NativeMethods.EmptyClipboard();
                    NativeMethods.CloseClipboard();
                    Console.WriteLine("Clipboard cleared.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error clearing clipboard: " + ex.Message);
                FileLogger.LogException(ex, "Error clearing clipboard:");
            }

        }
    }
}
