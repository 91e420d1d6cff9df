/*
 * Holds the client's connection settings, loaded once from client-config.json in the user's
 * AppData "talranix" folder and written back as indented JSON by Save. Load moves older Host/Port
 * files into ServerUrl and resets the relay host and port to the official constants, saving
 * whenever it changes either. BaseUrl, which ApiHelper uses for every request, returns the local
 * relay proxy address when relay is on and the proxy is running, and ServerUrl otherwise.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalraNix.Client.WPF.Services
{
    /// <summary>
    /// 连接配置（本地 JSON，安装包不覆盖）
    /// </summary>
    public class ConnectionConfig
    {
        public const string OfficialRelayHost = "relay.example";
        public const int OfficialRelayPort = 9876;
        public const string OfficialRelayHostBackup = "relay-backup.example";
        public const int OfficialRelayPortBackup = 9870;

        private static ConnectionConfig _instance;
        private static string ConfigDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "talranix");
        private static string ConfigPath => Path.Combine(ConfigDir, "client-config.json");

        public bool RelayEnabled { get; set; } = false;

        [JsonIgnore]
        public string BaseUrl
        {
            get
            {
                // With relay enabled but the proxy not running, requests fall back to ServerUrl.
                if (RelayEnabled && RelayProxyService.Instance.IsRunning)
                    return RelayProxyService.Instance.LocalBaseUrl;
                return ServerUrl;
            }
        }

        public string ServerUrl { get; set; } = "http://127.0.0.1:9700";
        public string RelayHost { get; set; } = OfficialRelayHost;
        public int RelayPort { get; set; } = OfficialRelayPort;
        public string RelayCustomerId { get; set; } = "";
        public bool AutoTheme { get; set; } = true;
        public bool DarkTheme { get; set; } = false;   // 关闭自动时的手动选择

        [JsonIgnore]
        public static ConnectionConfig Instance => _instance ?? (_instance = Load());

        private static ConnectionConfig Load()
        {
            try
            {
                if (File.Exists(ConfigPath))
                {
                    var json = File.ReadAllText(ConfigPath);
                    var cfg = JsonConvert.DeserializeObject<ConnectionConfig>(json) ?? new ConnectionConfig();
                    var root = JToken.Parse(json) as JObject;
                    bool legacyOnly = root != null && root["ServerUrl"] == null
                        && (root["Host"] != null || root["Port"] != null);
                    if (string.IsNullOrEmpty(cfg.ServerUrl) || cfg.ServerUrl == "http://localhost:9700" || legacyOnly)
                    {
                        try
                        {
                            var jobj = JObject.Parse(json);
                            string host = jobj["Host"]?.ToString() ?? "localhost";
                            int port = jobj["Port"]?.ToObject<int>() ?? 9700;
                            cfg.ServerUrl = string.Format("http://{0}:{1}", host, port);
                            cfg.Save();
                        }
                        catch { }
                    }
                    // A stored relay host or port that differs from the official pair is
                    // overwritten and saved on every load. Saved changes to RelayHost or RelayPort
                    // are therefore reset the next time the config is loaded.
                    if (!string.Equals(cfg.RelayHost, OfficialRelayHost, StringComparison.OrdinalIgnoreCase)
                        || cfg.RelayPort != OfficialRelayPort)
                    {
                        cfg.RelayHost = OfficialRelayHost;
                        cfg.RelayPort = OfficialRelayPort;
                        cfg.Save();
                    }
                    return cfg;
                }
            }
            catch { }
            // A missing file, or any read or parse error, gives all defaults, and nothing is
            // written.
            return new ConnectionConfig();
        }

        public void Save()
        {
            try
            {
                // Write errors are ignored, so the caller gets no sign that a save failed.
                if (!Directory.Exists(ConfigDir)) Directory.CreateDirectory(ConfigDir);
                var json = JsonConvert.SerializeObject(this, Formatting.Indented);
                File.WriteAllText(ConfigPath, json);
            }
            catch { }
        }
    }
}
