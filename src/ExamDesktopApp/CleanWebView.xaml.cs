using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Windows;
using ExamDesktopApp.Utils;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace ExamDesktopApp
{
    public partial class CleanWebView : Window
    {
        public CleanWebView()
        {
            InitializeComponent();
            InitializeWebView();
        }

        private async void InitializeWebView()
        {
            await webView.EnsureCoreWebView2Async();

            // Enable WebMessage Handling
            webView.CoreWebView2.Settings.IsWebMessageEnabled = true;
            webView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;

            // Navigate to initial URL
            webView.CoreWebView2.Navigate("http://localhost:13828");
        }

        private async void CoreWebView2_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            dynamic data = JsonConvert.DeserializeObject(e.WebMessageAsJson);

            if (data.type == "fileUpload")
            {
                string uploadUrl = data.url;
                dynamic formData = data.formData;

                string selectedFile = await OpenFileDialogAsync();
                if (!string.IsNullOrEmpty(selectedFile))
                {
                    // Get cookies (only sent back to the portal's own origin)
                    string cookies = IsPortalUrl(uploadUrl) ? await GetCookiesAsync() : null;

                    // Create an HTTP request
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uploadUrl);
                    request.Method = "POST";
                    request.ContentType = "multipart/form-data";
                    if (!string.IsNullOrEmpty(cookies))
                    {
                        request.Headers["Cookie"] = cookies;
                    }

                    // Create request boundary
                    string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
                    request.ContentType = "multipart/form-data; boundary=" + boundary;

                    // Write form data and file
                    using (var requestStream = await request.GetRequestStreamAsync())
                    {
                        // Write the form data fields first
                        WriteFormData(requestStream, boundary, formData);

                        // Now write the file data
                        WriteFileData(requestStream, boundary, selectedFile);

                        // Write the ending boundary
                        byte[] boundaryEndBytes = System.Text.Encoding.UTF8.GetBytes("\r\n--" + boundary + "--");
                        requestStream.Write(boundaryEndBytes, 0, boundaryEndBytes.Length);
                    }

                    // Get the response from the server
                    HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync();
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        // Get the URL from the response and navigate to it
                        string responseUrl = response.ResponseUri.ToString();
                        webView.CoreWebView2.PostWebMessageAsString("File upload successful");

                        // Navigate to the returned URL
                        if (!string.IsNullOrEmpty(responseUrl))
                        {
                            webView.CoreWebView2.Navigate(responseUrl); // Navigate to the URL from the server response
                        }
                    }
                    else
                    {
                        webView.CoreWebView2.PostWebMessageAsString("File upload failed");
                    }
                    response.Close();
                }
            }
        }

        private void WriteFormData(Stream requestStream, string boundary, dynamic formData)
        {
            // Write form data fields
            foreach (var field in formData)
            {
                string fieldData = "--{0}\r\nContent-Disposition: form-data; name=\"{1}\"\r\n\r\n{2}\r\n";
                fieldData = string.Format(fieldData, boundary, field.Name, field.Value);
                byte[] fieldBytes = System.Text.Encoding.UTF8.GetBytes(fieldData);
                requestStream.Write(fieldBytes, 0, fieldBytes.Length);
            }
        }

        private void WriteFileData(Stream requestStream, string boundary, string filePath)
        {
            // Write file data
            string fileHeader = "--" + boundary + "\r\nContent-Disposition: form-data; name=\"files\"; filename=\"" + Path.GetFileName(filePath) + "\"\r\nContent-Type: application/octet-stream\r\n\r\n";
            byte[] fileHeaderBytes = System.Text.Encoding.UTF8.GetBytes(fileHeader);
            requestStream.Write(fileHeaderBytes, 0, fileHeaderBytes.Length);

            byte[] fileBytes = File.ReadAllBytes(filePath);
            requestStream.Write(fileBytes, 0, fileBytes.Length);
        }

        // OpenFileDialogAsync method to show the file dialog
        public async Task<string> OpenFileDialogAsync()
        {
            await Task.Yield(); // Allow async pattern for UI thread

            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Title = "Select a file to upload",
                Filter = "Supported files (*.cpp;*.c;*.java;*.txt;*.rar;*.zip;*.vpp)|*.cpp;*.c;*.java;*.txt;*.rar;*.zip;*.vpp",
                Multiselect = false
            };

            bool? result = openFileDialog.ShowDialog();
            if (result == true)
            {
                return openFileDialog.FileName;
            }

            return string.Empty;
        }

        // Checks whether a URL has the same scheme, host and port as the portal
        private static bool IsPortalUrl(string url)
        {
            Uri portal = new Uri("http://localhost:13828");
            Uri target;
            return Uri.TryCreate(url, UriKind.Absolute, out target)
                && Uri.Compare(target, portal, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
        }

        // Method to get cookies from WebView2
        private async Task<string> GetCookiesAsync()
        {
            // Retrieve the cookies for the domain
            var cookies = await webView.CoreWebView2.CookieManager.GetCookiesAsync("http://localhost:13828");

            // Return the cookies as a string (e.g., name=value)
            return string.Join("; ", cookies.Select(c => c.Name + "=" + c.Value));
        }
    }
}
