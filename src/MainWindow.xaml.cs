/*
 * Hosts an exam in a full-screen WebView2 browser and, for the length of the session, turns on
 * lockdown helpers (network, clipboard, browser, USB, Task Manager, heartbeat) chosen by a
 * configuration. The constructor loads that configuration first, builds the helpers from it,
 * starts the ones that are switched on and then checks both servers for the status bar. The page
 * talks back through web messages: a "fileUpload" message makes the app pick a local file and post
 * it as multipart/form-data with the browser's cookies. EndExam undoes what StartExam switched on,
 * using the same flags, and runs when the user confirms closing or when the window is closed.
 */
using ExamDesktopApp.Manager;
using ExamDesktopApp.Services;
using ExamDesktopApp.Utils;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ExamDesktopApp
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Built in the constructor only after LoadConfig, because it takes the configured
        /// interval.
        /// </summary>
        private readonly NetworkManager networkManager;
        private ClipboardManager _clipboardManager;
        private readonly BrowserManager browserManager;
        private readonly USBManager uSBManager;
        private TaskManager taskManager;

        private string examServerIP;
        /// <summary>
        /// Default of 5000 ms; LoadConfig overwrites it before any manager reads it.
        /// </summary>
        private int interval = 5000;
        /// <summary>
        /// Empty means no monitor server, which the status code shows as an empty host and a red
        /// indicator.
        /// </summary>
        private string heartBeatServerUrl = "";

        /// <summary>
        /// Feature switches read from the configuration; StartExam and EndExam both test the same
        /// flag, so whatever is started is also the thing that gets stopped.
        /// </summary>
        private bool useNetworkManager;
        private bool useClipboardManager;
        private bool useBrowserManager;
        private bool useUSBManager;
        private bool useHeartBeat;
        private bool disableTaskManager;

        /// <summary>
        /// Passed to BrowserManager as its list of browsers to watch.
        /// </summary>
        private string[] managedBrowsers;

        /// <summary>
        /// Order matters: the fields set by LoadConfig feed the manager constructors and StartExam.
        /// InitializeWebView is async void, so the constructor carries on at its first await and
        /// does not wait for the browser to be ready.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            InitializeWebView();
            WindowState = WindowState.Maximized;
            // The clipboard manager is deferred to SourceInitialized, which WPF raises once the
            // window has its native handle.
            SourceInitialized += OnWindowSourceInitialized;

            LoadConfig();
            taskManager = new TaskManager();
            networkManager = new NetworkManager(interval);
            browserManager = new BrowserManager(interval, managedBrowsers);
            uSBManager = new USBManager();

            StartExam();

            UpdateServerStatuses();
        }

        /// <summary>
        /// Reads every setting through ConfigManager, which is given both a local path and a remote
        /// address. Any exception shows an error box, is logged and requests shutdown, but the
        /// method still returns and the constructor goes on with whatever fields were already set.
        /// </summary>
        private void LoadConfig()
        {
            try
            {
                // Địa chỉ URL của file JSON cấu hình
                string jsonUrl = "http://203.0.113.10/ExamDesktopApp.json";

                // Khởi tạo ConfigManager với đường dẫn tới file JSON và URL
                var configManager = new ConfigManager("AppData\\config.json", jsonUrl);

                // Tải cấu hình
                configManager.LoadConfig();

                // Sử dụng giá trị cấu hình
                examServerIP = configManager.GetValue<string>("examServerIP");
                useNetworkManager = configManager.GetValue<bool>("useNetworkManager");
                useClipboardManager = configManager.GetValue<bool>("useClipboardManager");
                useBrowserManager = configManager.GetValue<bool>("useBrowserManager");
                useUSBManager = configManager.GetValue<bool>("useUSBManager");
                // A string array; BrowserManager receives it exactly as read.
                managedBrowsers = configManager.GetValue<string[]>("managedBrowsers"); // Lấy mảng browsers
                interval = configManager.GetValue<int>("interval");
                useHeartBeat = configManager.GetValue<bool>("useHeartBeat");
                disableTaskManager = configManager.GetValue<bool>("disableTaskManager");
                heartBeatServerUrl = configManager.GetValue<string>("heartBeatServerUrl");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading configuration: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                FileLogger.LogException(ex, "Error loading configuration: ");
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Fills the status bar once at startup. Only the host part of each URL is checked, so the
        /// scheme, port and path in the configured URLs are ignored for the check. The monitor
        /// server is checked only when heartbeat is on; otherwise its indicator stays red even if
        /// the URL is set.
        /// </summary>
        private async void UpdateServerStatuses()
        {
            var examServerUri = new Uri(examServerIP);
            var heartBeatServerUri = string.IsNullOrEmpty(heartBeatServerUrl) ? null : new Uri(heartBeatServerUrl);

            // Set the server address for exam and monitor
            txtExamServerIP.Text = $"Exam Server: {examServerUri.Host}";
            // The null-conditional shows an empty host when no heartbeat URL is configured.
            txtMonitorServerIP.Text = $"Monitor Server: {heartBeatServerUri?.Host}";

            // Update the enabled manager display
            txtEnableManager.Text = GetEnabledManagers();

            // Check exam server status
            bool isExamServerAvailable = await CheckServerStatus(examServerUri.Host);

            // Check monitor server status if heartbeat is enabled
            bool isMonitorServerAvailable = useHeartBeat ? await CheckServerStatus(heartBeatServerUri.Host) : false;

            // Update status indicators
            ExamServerStatus.Fill = isExamServerAvailable ? Brushes.Green : Brushes.Red;
            MonitorServerStatus.Fill = isMonitorServerAvailable ? Brushes.Green : Brushes.Red;


        }

        /// <summary>
        /// Builds a comma-separated list from the flags; disableTaskManager is not part of it.
        /// Example: only network and USB on gives "Enabled: Network, USB". With nothing on, the
        /// text stays "Enabled: ", has no trailing ", " to strip, trims to "Enabled:" and is
        /// replaced by "No enabled".
        /// </summary>
        private string GetEnabledManagers()
        {
            string message = "Enabled: ";

            if (useNetworkManager)
                message += "Network, ";
            if (useClipboardManager)
                message += "Clipboard, ";
            if (useBrowserManager)
                message += "Browser, ";
            if (useUSBManager)
                message += "USB, ";
            if (useHeartBeat)
                message += "Heart, ";


            // Remove the last comma and space if necessary
            if (message.EndsWith(", "))
                message = message.Substring(0, message.Length - 2);

            return message.TrimEnd() == "Enabled:" ? "No enabled" : message;
        }

        /// <summary>
        /// A server counts as up only if a plain GET to the host on port 80 returns a 2xx status.
        /// Every exception (name lookup, refused connection, timeout) is turned into false, so the
        /// caller never sees an error. A new HttpClient is created and disposed for each check.
        /// </summary>
        private async Task<bool> CheckServerStatus(string host)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    var response = await client.GetAsync($"http://{host}");
                    return response.IsSuccessStatusCode;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Every time, the manager is created here, but monitoring starts only when the flag is
        /// set, matching the flag test in EndExam.
        /// </summary>
        private void OnWindowSourceInitialized(object sender, EventArgs e)
        {

            _clipboardManager = new ClipboardManager();
            if (useClipboardManager)
                _clipboardManager.StartMonitoring(this);
        }

        /// <summary>
        /// Creates the browser environment with the extra "--disable-gpu" argument and waits for
        /// the control to be ready before touching CoreWebView2, which does not exist before then.
        /// The handlers are attached before the first Navigate so the progress bar also covers the
        /// initial page load.
        /// </summary>
        private async void InitializeWebView()
        {
            var options = new CoreWebView2EnvironmentOptions("--disable-gpu");
            var environment = await CoreWebView2Environment.CreateAsync(null, null, options);
            await webView.EnsureCoreWebView2Async(environment);

            webView.CoreWebView2.NavigationStarting += OnNavigationStarting;
            webView.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
            webView.CoreWebView2.NewWindowRequested += CoreWebView2_NewWindowRequested;
            // Web messages must stay enabled: the file upload flow depends on the page posting
            // JSON messages to the host.
            webView.CoreWebView2.Settings.IsWebMessageEnabled = true;
            webView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;
            // Disabling the default context menu and zoom keeps the page from offering its
            // built-in browser actions.
            webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            webView.CoreWebView2.Settings.IsZoomControlEnabled = false;
            webView.CoreWebView2.Settings.IsWebMessageEnabled = true;



            // The null-coalescing keeps Navigate from receiving null when no exam server was
            // configured.
            webView.CoreWebView2.Navigate(examServerIP ?? "");
        }

        /// <summary>
        /// Starts each enabled helper. Heartbeat comes last and is awaited, so the other helpers
        /// are already running while it starts; being async void, the constructor does not wait for
        /// it.
        /// </summary>
        private async void StartExam()
        {
            if (useNetworkManager)
                networkManager.BlockAllExceptExamServer(examServerIP);
            if (useUSBManager)
                uSBManager.StartMonitoring(heartBeatServerUrl);
            if (useBrowserManager)
                browserManager.StartMonitoring();

            if (disableTaskManager)
                taskManager.DisableTaskManager();
            if (useHeartBeat)
            {
                await HeartbeatService.StartHeartbeatAsync(heartBeatServerUrl);

            }
        }

        /// <summary>
        /// Keeps every page in this single view: a link or script that would open a window loads in
        /// place instead, and Handled=true stops WebView2 from opening its own popup window.
        /// </summary>
        private void CoreWebView2_NewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Redirect new window requests to the existing WebView instance
            webView.CoreWebView2.Navigate(e.Uri);
            e.Handled = true; // Indicate that the event was handled
        }

        /// <summary>
        /// Mirror of StartExam; each step runs only under the flag that started it, so helpers that
        /// were never started are not stopped.
        /// </summary>
        private void EndExam()
        {
            if (useNetworkManager)
                networkManager.RestoreDefaultGateway();
            if (useClipboardManager)
                _clipboardManager.StopMonitoring(this);
            if (useBrowserManager)
                browserManager.StopMonitoring();
            if (useUSBManager)
                uSBManager.StopMonitoring();

            if (disableTaskManager)
                taskManager.EnableTaskManager();
            if (useHeartBeat)
                HeartbeatService.StopHeartbeat();
        }

        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            progressBar.Visibility = Visibility.Visible; // Show progress bar
            Console.WriteLine("Navigation started...");
        }

        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            progressBar.Visibility = Visibility.Collapsed; // Hide progress bar
            Console.WriteLine("Navigation completed.");
        }

        /// <summary>
        /// The window's own close request is always cancelled here. base.OnClosing raises the
        /// Closing event, so EndExam runs in this override only if a Closing subscriber sets Cancel
        /// back to false.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true; // Cancel the default close behavior
            base.OnClosing(e); // Call the base method to handle default cancel behavior
            if (!e.Cancel) EndExam(); // Perform any cleanup tasks
        }

        /// <summary>
        /// Handles page messages shaped like {"type":"fileUpload","url":..., "formData":{...}}; any
        /// other type is ignored. Flow: pick a file, take the exam-site cookies, add a txtFileInfo
        /// field describing the file, then send a multipart body of the form fields, the file part
        /// and the closing boundary. Any exception, including the WebException HttpWebRequest
        /// throws for 4xx and 5xx replies, is logged and reported to the page as "Error: " plus the
        /// message.
        /// </summary>
        private async void CoreWebView2_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                dynamic message = JsonConvert.DeserializeObject(e.WebMessageAsJson);

                if (message.type == "fileUpload")
                {
                    string uploadUrl = message.url;
                    dynamic formData = message.formData;

                    string selectedFile = await OpenFileDialogAsync();
                    if (!string.IsNullOrEmpty(selectedFile))
                    {
                        string cookies = await GetCookiesAsync();
                        FileInfo fileInfo = new FileInfo(selectedFile);
                        string fileInfoText = $"File Name: {fileInfo.Name} | Size: {fileInfo.Length} bytes | Last Modified: {fileInfo.LastWriteTime}";

                        // Assigning a new member on the parsed JSON object adds it as a form
                        // field, so it is written by WriteFormData together with the page's own
                        // fields.
                        formData.txtFileInfo = fileInfoText; // Add the 'txtFileInfo' field to formData

                        // Create a multipart/form-data request
                        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uploadUrl);
                        request.Method = "POST";
                        request.ContentType = "multipart/form-data";
                        // Passing the WebView2 cookies lets the upload use the same session as the
                        // page, since HttpWebRequest does not share the browser's cookie store.
                        request.Headers["Cookie"] = cookies;

                        // Generate a boundary for multipart/form-data
                        FileLogger.LogInfo("Cookie header set for upload request.");
                        // The boundary is the current tick count in hex behind a run of dashes;
                        // the next line replaces the earlier ContentType with one that carries it.
                        string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
                        request.ContentType = $"multipart/form-data; boundary={boundary}";


                        // The body must be written in this order and fully closed before
                        // GetResponseAsync, otherwise the request is incomplete.
                        using (var requestStream = await request.GetRequestStreamAsync())
                        {
                            // Write the form data (from the JSON message)
                            WriteFormData(requestStream, boundary, formData);

                            // Write the file part
                            WriteFileData(requestStream, boundary, selectedFile);

                            // Finish the multipart body
                            byte[] endBoundaryBytes = Encoding.UTF8.GetBytes($"--{boundary}--\r\n");
                            requestStream.Write(endBoundaryBytes, 0, endBoundaryBytes.Length);
                        }

                        // Get response from the server
                        HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync();

                        // Only 200 counts as success; other statuses that do not throw, such as
                        // 201 or 204, take the failure branch.
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            // ResponseUri is the address of the final response after any
                            // redirects, so the page is sent to wherever the server redirected the
                            // upload.
                            string responseUrl = response.ResponseUri.ToString();
                            webView.CoreWebView2.PostWebMessageAsString("File upload successful");

                            // Navigate to the returned URL if it's valid
                            if (!string.IsNullOrEmpty(responseUrl))
                            {
                                webView.CoreWebView2.Navigate(responseUrl);
                            }
                        }
                        else
                        {
                            FileLogger.LogError($"File upload failed. Status: {response.StatusCode}");
                            webView.CoreWebView2.PostWebMessageAsString("File upload failed");
                        }

                        response.Close();
                    }
                    else
                    {
                        FileLogger.LogError("No file selected for upload.");
                        webView.CoreWebView2.PostWebMessageAsString("No file selected");
                    }
                }
            }
            catch (Exception ex)
            {
                FileLogger.LogException(ex);
                webView.CoreWebView2.PostWebMessageAsString($"Error: {ex.Message}");
            }
        }





        /// <summary>
        /// formData is the parsed JSON object, so each item is a property with Name and Value. Each
        /// part is the boundary line, a Content-Disposition header, a blank line, the value as text
        /// and CRLF; a nested object or array value is written as its JSON text.
        /// </summary>
        private void WriteFormData(Stream requestStream, string boundary, dynamic formData)
        {
            // Iterate through each item in the form data and write the form parts
            foreach (var item in formData)
            {
                // Dynamically access item fields like Name and Value
                string formDataPart = $"--{boundary}\r\nContent-Disposition: form-data; name=\"{item.Name}\"\r\n\r\n{item.Value}\r\n";
                byte[] formBytes = Encoding.UTF8.GetBytes(formDataPart);
                requestStream.Write(formBytes, 0, formBytes.Length);
            }
        }

        /// <summary>
        /// Writes the file under the form field name "files" with a generic binary content type,
        /// giving only the file name and not its folder. The file is streamed in 4096-byte chunks,
        /// so the whole file is never held in memory. The trailing CRLF ends the part so the next
        /// boundary starts on its own line.
        /// </summary>
        private void WriteFileData(Stream requestStream, string boundary, string filePath)
        {
            // Írja a multipart/form-data fejlécét
            string headerPart = $"--{boundary}\r\nContent-Disposition: form-data; name=\"files\"; filename=\"{System.IO.Path.GetFileName(filePath)}\"\r\nContent-Type: application/octet-stream\r\n\r\n";
            byte[] headerBytes = Encoding.UTF8.GetBytes(headerPart);
            requestStream.Write(headerBytes, 0, headerBytes.Length);

            // Loggolás: Mutatja a fejlécet
            FileLogger.LogInfo($"Header for file part written: {headerPart}");

            // Írja a fájl tartalmát
            using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                byte[] buffer = new byte[4096]; // 4KB bufferrel olvassa a fájlt részletekben
                int bytesRead;
                while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    requestStream.Write(buffer, 0, bytesRead); // Adatok írása a streambe
                }
            }

            // Adjunk hozzá egy új sort a fájl end-jához
            byte[] newLineBytes = Encoding.UTF8.GetBytes("\r\n");
            requestStream.Write(newLineBytes, 0, newLineBytes.Length);

            // Loggolás: Sikeres fájl írás
            FileLogger.LogInfo($"File data successfully written for file: {filePath}");
        }

        /// <summary>
        /// Yielding first lets the web message handler return to the dispatcher before the modal
        /// dialog blocks. Returns the chosen path, or an empty string when the user cancels, which
        /// the caller reads as "no file selected".
        /// </summary>
        public async Task<string> OpenFileDialogAsync()
        {
            // Yield once before showing the file dialog
            await Task.Yield();

            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Title = "Select a file to upload",
                Filter = "Supported files (*.cpp;*.c;*.java;*.txt;*.rar;*.zip;*.vpp)|*.cpp;*.c;*.java;*.txt;*.rar;*.zip;*.vpp",
                Multiselect = false
            };

            bool? result = openFileDialog.ShowDialog();
            return result == true ? openFileDialog.FileName : string.Empty;
        }

        /// <summary>
        /// Takes only the cookies WebView2 holds for the exam server URL and joins them as
        /// "name=value; name=value"; with no cookies the result is an empty string.
        /// </summary>
        private async Task<string> GetCookiesAsync()
        {
            // Retrieve cookies for the specified URL from the CookieManager
            var cookies = await webView.CoreWebView2.CookieManager.GetCookiesAsync(examServerIP ?? "");

            // Concatenate the cookies into a single string
            return string.Join("; ", cookies.Select(c => $"{c.Name}={c.Value}"));
        }

        /// <summary>
        /// The only button path that ends the session: after a Yes, cleanup runs and the
        /// application shuts down; No leaves everything running.
        /// </summary>
        private void BtnCloseApp_Click(object sender, RoutedEventArgs e)
        {
            // Hiển thị hộp thoại xác nhận trước khi đóng ứng dụng
            var confirmationResult = MessageBox.Show("Bạn chắc chắn muốn đóng ứng dụng và kết thúc ca thi?",
                                                     "Xác nhận kết thúc ca thi",
                                                     MessageBoxButton.YesNo,
                                                     MessageBoxImage.Warning);

            if (confirmationResult == MessageBoxResult.Yes)
            {
                // Shutdown sits in finally so the app still exits if a cleanup step throws.
                try
                {
                    // Kết thúc hoạt động (xóa các manager, v.v.)
                    EndExam();
                }
                finally
                {
                    // Đóng ứng dụng
                    Application.Current.Shutdown();
                }
            }
        }


        /// <summary>
        /// Runs cleanup whenever the window has actually closed, which includes closes that do not
        /// pass through the button.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            EndExam(); // Call our custom cleanup method

            // Call the base method to complete the closing process
            base.OnClosed(e);
        }

        /// <summary>
        /// Rechecks the exam server on demand when its label is clicked, using only the host part
        /// like the startup check.
        /// </summary>
        private async void TxtExamServerIP_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var examServerUri = new Uri(examServerIP);
            bool isExamServerAvailable = await CheckServerStatus(examServerUri.Host);

            // Update the indicator for Exam Server
            UpdateServerStatus(ExamServerStatus, isExamServerAvailable);
        }

        private async void TxtMonitorServerIP_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var monitorServerUri = string.IsNullOrEmpty(heartBeatServerUrl) ? null : new Uri(heartBeatServerUrl);
            // With no monitor URL configured, the short-circuit skips the request and the
            // indicator turns red.
            bool isMonitorServerAvailable = monitorServerUri != null && await CheckServerStatus(monitorServerUri.Host);

            // Update the indicator for Monitor Server
            UpdateServerStatus(MonitorServerStatus, isMonitorServerAvailable);
        }
        /// <summary>
        /// Shared by both click handlers: green for reachable, red otherwise.
        /// </summary>
        private void UpdateServerStatus(Ellipse statusIndicator, bool isReachable)
        {
            if (isReachable)
            {
                statusIndicator.Fill = Brushes.Green; // Server available
            }
            else
            {
                statusIndicator.Fill = Brushes.Red; // Server unreachable
            }
        }
    }
}
