using System;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.NetworkInformation;
using ExamDesktopApp.Utils;
namespace ExamDesktopApp.Services
{
    internal class HeartbeatService
    {
        private static readonly int intervalInSeconds = 30;  // Heartbeat interval in seconds
        private static readonly string clientId = GetClientId();  // Unique identifier for the client
        private static CancellationTokenSource _cancellationTokenSource;

        // Start sending heartbeats
        public static async Task StartHeartbeatAsync(string _ServerHeartBeatUrl)
        {
            _cancellationTokenSource = new CancellationTokenSource();
            // Create a new HttpClient instance for the heartbeat
            using (HttpClient client = new HttpClient())
            {
                while (!_cancellationTokenSource.Token.IsCancellationRequested)
                {
                    try
                    {
                        // Send heartbeat request
                        var response = await client.GetAsync($"{_ServerHeartBeatUrl}?clientId={clientId}", _cancellationTokenSource.Token);

                        if (response.IsSuccessStatusCode)
                        {
                            Console.WriteLine("Heartbeat sent.");
                        }
                        else
                        {
                            Console.WriteLine("Failed to send heartbeat.");
                        }
                    }
                    catch (TaskCanceledException ex)
                    {
                        FileLogger.LogException(ex, "Heartbeat task was canceled.");
                        Console.WriteLine("Heartbeat task was canceled.");
                        return;  // Exit the loop if cancelled
                    }
                    catch (Exception ex)
                    {
                        FileLogger.LogException(ex, $"Error sending heartbeat:");
                        Console.WriteLine("Error sending heartbeat: " + ex.Message);
                    }

                    // Wait for the next interval
                    try
                    {
                        await Task.Delay(intervalInSeconds * 1000, _cancellationTokenSource.Token);
                    }
                    catch (TaskCanceledException ex)
                    {
                        FileLogger.LogException(ex, $"Heartbeat delay was canceled");
                        Console.WriteLine("Heartbeat delay was canceled.");
                        return;  // Exit the loop if cancelled
                    }
                }
            }
        }

        // Helper method to generate a unique client ID (e.g., system name + MAC address)
        private static string GetClientId()
        {
            string machineName = Environment.MachineName;
            string macAddress = GetMacAddress();  // Get the MAC address
            return $"{machineName}-{macAddress}";
        }

        // Helper method to retrieve the machine's MAC address
        private static string GetMacAddress()
        {
            // Get network interfaces
            var networkInterfaces = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();

            foreach (var networkInterface in networkInterfaces)
            {
                if (networkInterface.OperationalStatus == OperationalStatus.Up &&
                    !string.IsNullOrEmpty(networkInterface.GetPhysicalAddress().ToString()))
                {
                    return networkInterface.GetPhysicalAddress().ToString();
                }
            }

            return "UnknownMAC";  // Default if MAC not found
        }

        // Method to stop the heartbeat (optional, use when closing the app)
        public static void StopHeartbeat()
        {
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel();
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = null;
                Console.WriteLine("Heartbeat service stopped.");
            }
        }
    }
}
