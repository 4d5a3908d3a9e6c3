using System;
using System.IO;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ExamDesktopApp.Utils;

namespace ExamDesktopApp.Manager
{
    internal class ConfigManager
    {
        private JObject _configData;
        private readonly string _localConfigPath;
        private readonly string _remoteConfigUrl;

        public ConfigManager(string localConfigPath, string remoteConfigUrl)
        {
            _localConfigPath = localConfigPath;
            _remoteConfigUrl = remoteConfigUrl;
        }

        // Load configuration from either the URL or local file
        public bool LoadConfig()
        {
            // Try to load from the URL first
            bool loadedFromUrl = LoadFromUrl();

            // If URL load fails, fallback to local file
            if (!loadedFromUrl)
            {
                Console.WriteLine("Loading config from local file...");
                if (!File.Exists(_localConfigPath))
                {
                    throw new FileNotFoundException("Configuration file not found: " + _localConfigPath);
                }

                string localContent = File.ReadAllText(_localConfigPath);
                _configData = JObject.Parse(localContent);
            }
            return loadedFromUrl;
        }

        // Attempt to load config from remote URL
        private bool LoadFromUrl()
        {
            try
            {
                using (var client = new HttpClient())
                {
                    // Make an HTTP GET request to the remote URL
                    var response = client.GetAsync(_remoteConfigUrl).GetAwaiter().GetResult();

                    if (response.IsSuccessStatusCode)
                    {
                        // Ensure the task completes before accessing the result
                        string content = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        _configData = JObject.Parse(content);
                        Console.WriteLine("Successfully loaded config from remote URL.");
                        return true;
                    }
                    else
                    {
                        Console.WriteLine("Failed to load config from remote URL. Status code: " + response.StatusCode);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error loading config from URL: " + ex.Message);
                FileLogger.LogException(ex, "Error loading config from URL");
                return false;
            }
        }
        // Method to retrieve values by key and convert to the desired type
        public T GetValue<T>(string key)
        {
            JToken value = _configData.SelectToken(key);
            if (value == null)
            {
                throw new ArgumentException($"Key '{key}' not found in configuration.");
            }

            // Check if the requested type is an array and handle accordingly
            if (typeof(T) == typeof(string[]))
            {
                return (T)(object)value.ToObject<string[]>();
            }

            return value.Value<T>();
        }
    }
}
