/*
 * Checks where ConfigManager takes its settings from and how it fails. A one-shot HttpListener
 * serves JSON to show that the URL is read before the local file. A port with nothing listening
 * forces the fallback to the config.json under the test output directory. LoadConfig returns true
 * for the remote source and false for the local file. With no source, or an unknown key, it
 * throws.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using ExamDesktopApp.Manager;
using Xunit;

namespace ExamDesktopApp.Tests
{
    // Job 1: MainWindow.LoadConfig reads the remote JSON first, else AppData\config.json.
    public class ConfigManagerTests
    {
        /// <summary>
        /// Resolved against the test output directory, so the second and third tests need
        /// AppData\config.json present there.
        /// </summary>
        private static readonly string ShippedConfig = Path.Combine(AppContext.BaseDirectory, "AppData", "config.json");

        [Fact]
        public void LoadsFromRemoteUrlFirst()
        {
            int port = TestSupport.FreePort();
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();
            // Answers exactly one request, whatever its path, with a fixed body; a second request
            // would get no reply.
            Task.Run(() =>
            {
                var context = listener.GetContext();
                byte[] body = Encoding.UTF8.GetBytes(
                    "{\"examServerIP\":\"http://localhost:9000/\",\"useHeartBeat\":false,\"interval\":250,\"managedBrowsers\":[\"chrome\",\"opera\"]}");
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            });

            // The local path names a file that does not exist, so a pass shows the URL alone was
            // enough.
            var config = new ConfigManager(Path.Combine(Path.GetTempPath(), "no-such-config.json"), $"http://localhost:{port}/ExamDesktopApp.json");

            Assert.True(config.LoadConfig());
            Assert.Equal("http://localhost:9000/", config.GetValue<string>("examServerIP"));
            Assert.False(config.GetValue<bool>("useHeartBeat"));
            Assert.Equal(250, config.GetValue<int>("interval"));
            // The JSON array comes back as a string[] in order, and Assert.Equal compares it
            // element by element.
            Assert.Equal(new[] { "chrome", "opera" }, config.GetValue<string[]>("managedBrowsers"));
        }

        [Fact]
        public void FallsBackToShippedLocalFileWhenUrlIsUnreachable()
        {
            // The port was just free and nothing listens on it, so the fetch fails and LoadConfig
            // falls back to the shipped file.
            var config = new ConfigManager(ShippedConfig, $"http://localhost:{TestSupport.FreePort()}/ExamDesktopApp.json");

            Assert.False(config.LoadConfig());
            // Every key MainWindow.LoadConfig reads, as the type it reads it.
            Assert.True(new Uri(config.GetValue<string>("examServerIP")).IsAbsoluteUri);
            Assert.True(new Uri(config.GetValue<string>("heartBeatServerUrl")).IsAbsoluteUri);
            // These reads assert nothing; they only must not throw, which shows that each key
            // exists and converts to bool.
            config.GetValue<bool>("useNetworkManager");
            config.GetValue<bool>("useClipboardManager");
            config.GetValue<bool>("useBrowserManager");
            config.GetValue<bool>("useUSBManager");
            config.GetValue<bool>("useHeartBeat");
            Assert.True(config.GetValue<bool>("disableTaskManager"));
            Assert.NotEmpty(config.GetValue<string[]>("managedBrowsers"));
            Assert.True(config.GetValue<int>("interval") > 0);
        }

        [Fact]
        public void MissingFileOrKeyIsAnError()
        {
            string closedUrl = $"http://localhost:{TestSupport.FreePort()}/ExamDesktopApp.json";

            // With both sources unavailable, LoadConfig throws FileNotFoundException instead of
            // returning false.
            Assert.Throws<FileNotFoundException>(() => new ConfigManager(Path.Combine(Path.GetTempPath(), "no-such-config.json"), closedUrl).LoadConfig());

            var config = new ConfigManager(ShippedConfig, closedUrl);
            config.LoadConfig();
            // An unknown key throws ArgumentException instead of yielding a default value.
            Assert.Throws<ArgumentException>(() => config.GetValue<string>("noSuchKey"));
        }
    }
}
