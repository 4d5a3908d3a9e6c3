using System;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Threading;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using ExamDesktopApp.Utils;

namespace ExamDesktopApp
{
    /// <summary>
    /// Takes over the machine's routing for an exam: the default route is removed, host routes to
    /// the exam server stay, and a timer plus address-change events keep it that way until
    /// RestoreDefaultGateway.
    /// </summary>
    public class NetworkManager
    {
        // List to store gateway and subnet mask values
        List<(string GatewayAddress, string SubnetMask)> networkConfigurations = new List<(string, string)>();
        // Store the exam server IP
        private string _examServerIp;

        // Timer to periodically check the route table
        private Timer _routeCheckTimer;
        private int interval = 5000;
        public NetworkManager(int interval)
        {
            // Milliseconds between route checks. It replaces the 5000 default.
            this.interval = interval;
        }
        // Method to block all routes except the exam server
        public void BlockAllExceptExamServer(string examServerIp)
        {
            // Throws ArgumentException before any route is touched, so bad input leaves routing
            // unchanged.
            string hostOrIp = ExtractHost(examServerIp);

            // Backup and print current network configuration
            PrintNetworkConfig();

            // This must be set before StartMonitoring, because the first check runs immediately
            // and reads it.
            _examServerIp = hostOrIp;
            // Loop through the gateways, delete the default route and add a route to the exam server
            foreach (var config in networkConfigurations)
            {
                // This runs once for each backed-up gateway. Only the first pass finds a default
                // route to delete.
                RunCommandSilently($" route delete 0.0.0.0");
                RunCommandSilently($" route add {_examServerIp} {config.GatewayAddress}");
            }
            // Gateways must be read before the default route is deleted. Afterwards the interfaces
            // may report none, and the backup would be empty.
            StartMonitoring();
        }

        // Helper method to extract host from URL or IP address
        private string ExtractHost(string input)
        {
            // Check if input is an IP address
            if (IPAddress.TryParse(input, out _))
            {
                return input; // If it's an IP, return it directly
            }

            // Check if it's a URL and extract the domain
            try
            {
                // Text without a scheme, such as "host.example", is not an absolute URI and ends
                // in the catch below.
                Uri uri = new Uri(input);
                // Only accept host names that are safe to pass to the route command
                UriHostNameType hostType = Uri.CheckHostName(uri.Host);
                if (hostType != UriHostNameType.Dns && hostType != UriHostNameType.IPv4 && hostType != UriHostNameType.IPv6)
                {
                    // This exception is not a UriFormatException, so it leaves the method without
                    // being logged.
                    throw new ArgumentException("Invalid input. Please provide a valid IP address or URL.");
                }
                return uri.Host; // Extract the host (domain)
            }
            catch (UriFormatException ex)
            {
                FileLogger.LogException(ex, "Invalid input. Please provide a valid IP address or URL.");
                throw new ArgumentException("Invalid input. Please provide a valid IP address or URL.");
            }
        }

        // Method to restore the default gateway after the exam
        public void RestoreDefaultGateway()
        {
            // Stop the monitor first, or a running check could delete the default route as soon as
            // it is re-added.
            StopMonitoring();
            foreach (var config in networkConfigurations)
            {
                RunCommandSilently($" route add 0.0.0.0 mask 0.0.0.0 {config.GatewayAddress}");
                RunCommandSilently($" route delete {_examServerIp}");
            }
        }

        // Backup default gateway and subnet mask
        private void BackupNetworkConfiguration()
        {
            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (networkInterface.OperationalStatus == OperationalStatus.Up)
                {
                    var ipProperties = networkInterface.GetIPProperties();

                    foreach (var gateway in ipProperties.GatewayAddresses)
                    {
                        // Skips entries that report no usable gateway.
                        if (gateway.Address != null && gateway.Address.ToString() != "0.0.0.0") // Make sure it's a valid gateway
                        {
                            // Add default gateway
                            string gatewayAddress = gateway.Address.ToString();

                            // Add subnet mask from UnicastIPAddressInformation
                            foreach (var unicastIP in ipProperties.UnicastAddresses)
                            {
                                if (unicastIP.Address.AddressFamily == AddressFamily.InterNetwork) // For IPv4
                                {
                                    // Read the subnet mask of the IPv4 address
                                    string subnetMask = unicastIP.IPv4Mask.ToString();
                                    // The break keeps one entry per gateway, paired with the first
                                    // IPv4 address's mask.
                                    networkConfigurations.Add((gatewayAddress, subnetMask));
                                    Console.WriteLine($"Found gateway: {gateway.Address}, Subnet Mask: {subnetMask}");
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }

        // Helper method to parse the default gateway from ipconfig output
        private string ParseDefaultGateway(string ipconfigOutput)
        {
            foreach (var line in ipconfigOutput.Split('\n'))
            {
                if (line.Trim().StartsWith("Default Gateway"))
                {
                    var parts = line.Split(':');
                    if (parts.Length > 1)
                    {
                        return parts[1].Trim();
                    }
                }
            }
            return null;
        }

        // Helper method to parse the subnet mask from ipconfig output
        private string ParseSubnetMask(string ipconfigOutput)
        {
            foreach (var line in ipconfigOutput.Split('\n'))
            {
                if (line.Trim().StartsWith("Subnet Mask") || line.Trim().StartsWith("IPv4 Subnet Mask"))
                {
                    var parts = line.Split(':');
                    if (parts.Length > 1)
                    {
                        return parts[1].Trim();
                    }
                }
            }
            return null;
        }

        // Method to print the backed-up gateway and subnet mask
        public void PrintNetworkConfig()
        {
            // Each call appends to networkConfigurations and never clears it, so repeated calls
            // add duplicate entries.
            BackupNetworkConfiguration();
            // Print the backed-up gateway and subnet mask configurations
            foreach (var config in networkConfigurations)
            {
                Console.WriteLine($"Default Gateway: {config.GatewayAddress}, Subnet Mask: {config.SubnetMask}");
            }
        }

        // Start monitoring and checking route changes every X seconds and when network changes
        public void StartMonitoring()
        {
            // Set up a timer to check the route table periodically
            _routeCheckTimer = new Timer(CheckAndDeleteRoute, null, 0, Timeout.Infinite);

            Console.WriteLine("Route monitor started. Checking periodically and on network changes...");

            // Start listening for network change events (e.g., network restart)
            NetworkChange.NetworkAddressChanged += new NetworkAddressChangedEventHandler(OnNetworkChange);
        }

        // Event handler for network address changes (e.g., network restart or reconnect)
        private void OnNetworkChange(object sender, EventArgs e)
        {
            Console.WriteLine("Network change detected. Checking route table...");
            // This runs on an event thread, possibly alongside a timer callback. It also pushes
            // the next periodic check a full interval out.
            CheckAndDeleteRoute(null); // Directly check and delete route on network change
        }

        // Method to check and delete the 0.0.0.0 route if it exists
        private void CheckAndDeleteRoute(object state)
        {
            try
            {
                // Check the current route table
                string routeOutput = RunCommandSilently($"route print");
                foreach (var config in networkConfigurations)
                {
                    // Check if 0.0.0.0 route exists
                    if (routeOutput.Contains("0.0.0.0"))
                    {
                        Console.WriteLine("0.0.0.0 route found. Deleting it...");

                        // Remove the 0.0.0.0 route using 'route delete'
                        RunCommandSilently($"route delete 0.0.0.0");
                    }
                    else
                    {
                        Console.WriteLine("0.0.0.0 route not found.");
                    }

                    // Check if the route to the exam server exists
                    if (!CheckRouteExists(routeOutput, _examServerIp, config.GatewayAddress))
                    {
                        RunCommandSilently($"route add {_examServerIp} mask 255.255.255.255 {config.GatewayAddress}");
                        Console.WriteLine($"Route to exam server {_examServerIp} not found. Adding it using gateway {config.GatewayAddress}...");
                    }
                }

                // Reset the timer for periodic checking
                _routeCheckTimer.Change(interval, Timeout.Infinite);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error checking or deleting route: " + ex.Message);
                FileLogger.LogException(ex, "Error checking or deleting route:");
            }
        }

        // Helper method to check if the exam server's route exists
        private bool CheckRouteExists(string routeOutput, string destination, string gateway)
        {
            // Environment.NewLine is "\r\n" on Windows, matching route print output.
            var lines = routeOutput.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                if (line.Contains(destination) && line.Contains(gateway))
                {
                    return true;
                }
            }
            return false;
        }

        // Method to stop the route monitoring (e.g., when the app closes)
        public void StopMonitoring()
        {
            // Stop the periodic timer, and wait for a check that is already running
            var stopped = new ManualResetEvent(false);
            // Dispose(WaitHandle) signals the handle only after queued callbacks finish. Waiting
            // ensures no check re-arms or alters routes after this returns. If no timer was
            // started, nothing is awaited.
            if (_routeCheckTimer?.Dispose(stopped) == true) stopped.WaitOne();

            // Unsubscribe from network change events
            NetworkChange.NetworkAddressChanged -= OnNetworkChange;

            Console.WriteLine("Route monitor stopped.");
        }

        // Method to run a command silently (hides console output and errors)
        private string RunCommandSilently(string command)
        {
            try
            {
                Process process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "cmd.exe",
                        Arguments = $"/c {command}",
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    }
                };

                process.Start();
                // stdout is read to the end before WaitForExit, so a full output pipe cannot block
                // the child while this process waits on it.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                // Print the error output if the command failed
                if (process.ExitCode != 0)
                {
                    string error = process.StandardError.ReadToEnd();
                    Console.WriteLine($"Error executing command '{command}': {error}"); // Only log if there's an error
                }

                return output;
            }
            catch (Exception ex)
            {
                FileLogger.LogException(ex, $"Error running command '{command}'");
                Console.WriteLine($"Error running command '{command}': {ex.Message}");
                // An empty result makes route checks see no routes, so the next check deletes
                // nothing and re-adds the server route.
                return string.Empty;
            }
        }
    }
}
