/*
 * Runs NetworkManager, TaskManager, BrowserManager and HeartbeatService on the local machine, with
 * the stubs folder first on PATH. Route and registry state are read back from temp files whose
 * paths the tests put in the ROUTE_TABLE and REG_FILE environment variables. Each route-table row
 * is destination, mask and gateway, separated by spaces. Changes made by background work are
 * polled with TestSupport.WaitUntil, which gives up after 10 seconds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using ExamDesktopApp.Manager;
using ExamDesktopApp.Services;
using Xunit;

namespace ExamDesktopApp.Tests
{
    // Jobs 4, 6, 8 and 9, through the classes as MainWindow.StartExam and EndExam call them.
    public class LockdownTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so this runs before every test; PutStubsOnPath
        /// prepends the folder only if PATH does not already start with it.
        /// </summary>
        public LockdownTests()
        {
            TestSupport.PutStubsOnPath();
        }

        [Fact]
        public void NetworkLockdownKeepsOnlyTheExamServerRouteAndRestoresTheDefault()
        {
            string gateway = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up)
                .SelectMany(n => n.GetIPProperties().GatewayAddresses)
                .Select(g => g.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !a.Equals(IPAddress.Any))
                ?.ToString();
            Assert.True(gateway != null, "the machine has no IPv4 gateway to keep the exam server's route through");

            string table = Path.GetTempFileName();
            Environment.SetEnvironmentVariable("ROUTE_TABLE", table);
            File.WriteAllText(table, $"0.0.0.0 0.0.0.0 {gateway}\n");
            Func<string[]> rows = () => File.ReadAllLines(table);

            var networkManager = new NetworkManager(2000);
            networkManager.BlockAllExceptExamServer("http://127.0.0.1:13828/");

            Assert.DoesNotContain(rows(), r => r.StartsWith("0.0.0.0 "));
            Assert.Contains(rows(), r => r.StartsWith("127.0.0.1 ") && r.EndsWith(" " + gateway));

            // The periodic check deletes a default route that comes back, and adds the exam server's route again.
            File.WriteAllText(table, $"0.0.0.0 0.0.0.0 {gateway}\n");
            // Each wait has its own 10 second limit, so the periodic check must both delete and
            // re-add within those limits.
            Assert.True(TestSupport.WaitUntil(() => !rows().Any(r => r.StartsWith("0.0.0.0 "))), "the route check did not delete the default route");
            Assert.True(TestSupport.WaitUntil(() => rows().Any(r => r.StartsWith("127.0.0.1 ") && r.EndsWith(" " + gateway))), "the route check did not add the exam server's route again");

            networkManager.RestoreDefaultGateway();

            // Restoring must undo both changes: the exact default row comes back and the exam
            // server's row is gone.
            Assert.Contains($"0.0.0.0 0.0.0.0 {gateway}", rows());
            Assert.DoesNotContain(rows(), r => r.StartsWith("127.0.0.1 "));

            // An argument that does not parse as a server URL throws ArgumentException.
            Assert.Throws<ArgumentException>(() => new NetworkManager(1000).BlockAllExceptExamServer("not a server"));
        }

        [Fact]
        public void TaskManagerIsDisabledInTheRegistryAndEnabledAgain()
        {
            string registry = Path.GetTempFileName();
            Environment.SetEnvironmentVariable("REG_FILE", registry);
            // The whole line must match exactly, including the REG_DWORD:1 form.
            const string value = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\System\DisableTaskMgr=REG_DWORD:1";

            var taskManager = new TaskManager();
            taskManager.DisableTaskManager();
            Assert.True(TestSupport.WaitUntil(() => File.ReadAllLines(registry).Contains(value)), "DisableTaskMgr was not set");

            taskManager.EnableTaskManager();
            // Only removal of the value passes; DisableTaskMgr left in place with 0 would still
            // fail.
            Assert.True(TestSupport.WaitUntil(() => !File.ReadAllText(registry).Contains("DisableTaskMgr")), "DisableTaskMgr was not removed");
        }

        [Fact]
        public void ManagedBrowserIsKilled()
        {
            // A copy of sleep under a browser's name of its own, so that no other process is touched.
            string browser = "exambrowser" + Environment.ProcessId % 10000;
            string path = Path.Combine(Path.GetTempPath(), browser);
            // Copying /bin/sleep ties this test to a Unix-like system; the four-digit suffix keeps
            // the name within the 15 characters Linux keeps for a process name.
            File.Copy("/bin/sleep", path, true);
            using var process = Process.Start(path, "60");

            var browserManager = new BrowserManager(200, new[] { browser });
            browserManager.StartMonitoring();
            try
            {
                Assert.True(process.WaitForExit(10000), "the managed browser was not killed");
            }
            finally
            {
                browserManager.StopMonitoring();
                // Runs even when the assertion fails, so no sleep process or copied file is left
                // behind.
                if (!process.HasExited) process.Kill();
                File.Delete(path);
            }
        }

        [Fact]
        public async Task HeartbeatSendsClientIdUntilStopped()
        {
            int port = TestSupport.FreePort();
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{port}/heartbeat/");
            listener.Start();

            Task heartbeat = HeartbeatService.StartHeartbeatAsync($"http://localhost:{port}/heartbeat/");
            Task<HttpListenerContext> received = listener.GetContextAsync();
            // Assert.Same fails if the 10 second delay finishes first, so a missing heartbeat
            // cannot hang the test.
            Assert.Same(received, await Task.WhenAny(received, Task.Delay(10000)));
            var context = await received;
            // Closing the response completes the heartbeat's request, so its loop can move on.
            context.Response.Close();

            string clientId = context.Request.QueryString["clientId"];
            string prefix = Environment.MachineName + "-";
            Assert.StartsWith(prefix, clientId);
            // The client id must be the machine name, a dash, and the bare hex MAC of some local
            // interface, as PhysicalAddress.ToString gives it.
            Assert.Contains(NetworkInterface.GetAllNetworkInterfaces(), n => n.GetPhysicalAddress().ToString() == clientId.Substring(prefix.Length));

            await Task.Delay(500); // let the loop reach its 30 s wait, which the stop must cancel
            HeartbeatService.StopHeartbeat();
            Assert.Same(heartbeat, await Task.WhenAny(heartbeat, Task.Delay(10000)));
            // RanToCompletion, not Canceled or Faulted, shows that StopHeartbeat ends the loop
            // normally.
            Assert.Equal(TaskStatus.RanToCompletion, heartbeat.Status);
        }
    }
}
