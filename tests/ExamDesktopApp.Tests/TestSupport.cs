using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ExamDesktopApp.Tests
{
    // Helpers shared by the tests: free localhost ports, bounded waits and the stubs/ folder on PATH.
    internal static class TestSupport
    {
        public static int FreePort()
        {
            // Port 0 makes the OS pick a free port; it is released at once, so nothing listens on
            // it until a test binds it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static bool WaitUntil(Func<bool> condition, int timeoutMs = 10000)
        {
            var watch = Stopwatch.StartNew();
            // The condition is checked at least once, even with a zero timeout, and is polled
            // every 50 ms.
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        // Puts the repository's stubs/ (the stand-ins for cmd.exe and reg) first on PATH, where Process.Start looks.
        public static void PutStubsOnPath()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the build output until a folder holding stubs/cmd.exe is found; at the
            // filesystem root this throws.
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "cmd.exe")))
                dir = dir.Parent ?? throw new DirectoryNotFoundException("stubs/ not found above " + AppContext.BaseDirectory);
            string stubs = Path.Combine(dir.FullName, "stubs");
            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            // Each test class instance calls this, so the folder is added only once instead of
            // growing PATH.
            if (!path.StartsWith(stubs + Path.PathSeparator))
                Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
        }
    }
}
