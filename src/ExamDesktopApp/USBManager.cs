/*
 * Polls WMI every 2 seconds for Win32_USBHub instances being created or deleted and reports each
 * one whose Description contains "USB" to a monitoring server. StartMonitoring stores the server
 * URL, then starts one watcher per event kind; StopMonitoring stops and disposes both. Each
 * handler reads DeviceID, Description and Name from the event's TargetInstance and passes matches
 * to LogAndAlert, which sends an HTTP GET and logs failures.
 */
using System;
using System.Management;
using System.Net.Http;
using ExamDesktopApp.Utils;

namespace ExamDesktopApp
{
    class USBManager
    {
        private ManagementEventWatcher insertWatcher;
        private ManagementEventWatcher removeWatcher;
        /// <summary>
        /// The machine name identifies this client in every alert.
        /// </summary>
        private static readonly string clientId = Environment.MachineName;

        private string monitorServerURL;

        public void StartMonitoring(string _monitorServerURL)
        {
            // The URL is stored before the watchers start, so events that arrive right away
            // already have a target.
            this.monitorServerURL = _monitorServerURL;
            // Event d-tecte insertion USB
            WqlEventQuery insertQuery = new WqlEventQuery("SELECT * FROM __InstanceCreationEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_USBHub'");
            WqlEventQuery removeQuery = new WqlEventQuery("SELECT * FROM __InstanceDeletionEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_USBHub'");
            insertWatcher = new ManagementEventWatcher(insertQuery);
            insertWatcher.EventArrived += USBDeviceInserted;
            insertWatcher.Start();

            removeWatcher = new ManagementEventWatcher(removeQuery);
            removeWatcher.EventArrived += USBDeviceRemoved;
            removeWatcher.Start();

            Console.WriteLine("USB monitoring started. Watching for USB device connections and disconnections...");
        }

        public void StopMonitoring()
        {
            // Null-conditional calls let this run even if StartMonitoring never did.
            insertWatcher?.Stop();
            insertWatcher?.Dispose();
            removeWatcher?.Stop();
            removeWatcher?.Dispose();
            Console.WriteLine("USB monitoring stopped.");
        }

        private void USBDeviceInserted(object sender, EventArrivedEventArgs e)
        {
            ManagementBaseObject instance = (ManagementBaseObject)e.NewEvent["TargetInstance"];
            string deviceID = instance["DeviceID"]?.ToString();
            string description = instance["Description"]?.ToString();
            string modelName = instance["Name"]?.ToString();
            // The match is case-sensitive: "USB Root Hub" passes, and a null Description is
            // skipped.
            if (description != null && description.Contains("USB"))
            {
                Console.WriteLine("USB Device Inserted. DeviceID: " + deviceID + ", Model: " + modelName);

                LogAndAlert("USB Inserted", deviceID, modelName);
            }
        }

        private void USBDeviceRemoved(object sender, EventArrivedEventArgs e)
        {
            ManagementBaseObject instance = (ManagementBaseObject)e.NewEvent["TargetInstance"];
            string deviceID = instance["DeviceID"]?.ToString();
            string description = instance["Description"]?.ToString();
            string modelName = instance["Name"]?.ToString();
            if (description != null && description.Contains("USB"))
            {
                Console.WriteLine("USB Device Removed. DeviceID: " + deviceID + ", Model: " + modelName);

                LogAndAlert("USB Removed", deviceID , modelName);
            }
        }

        /// <summary>
        /// Because this is async void, callers never wait for it, and only the catch below sees its
        /// errors.
        /// </summary>
        private async void LogAndAlert(string eventType, string deviceID, string model)
        {
            Console.WriteLine("ALERT: " + eventType + "! Device Model: " + model + ", DeviceID: " + deviceID);

            try
            {
                using (HttpClient client = new HttpClient())
                {
                    // Construct the URL with query parameters
                    string url = $"{monitorServerURL}?clientId={Uri.EscapeDataString(clientId)}&eventType={Uri.EscapeDataString(eventType)}&eventData=eventDevice_{Uri.EscapeDataString(deviceID)}_eventModel_{Uri.EscapeDataString(model)}";

                    // Send GET request
                    HttpResponseMessage response = await client.GetAsync(url);

                    // A non-success status is only logged and never retried.
                    if (response.IsSuccessStatusCode)
                    {
                        Console.WriteLine("USB Alert sent successfully.");
                    }
                    else
                    {
                        Console.WriteLine($"Failed to send USB Alert. Status Code: {response.StatusCode}");
                    }
                }
            }
            catch (Exception ex)
            {
                FileLogger.LogException(ex,"Error sending USB Alert");

                Console.WriteLine("Error sending USB Alert: " + ex.Message);
            }
        }
    }
}
