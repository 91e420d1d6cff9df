/*
 * Remembers one username and password per Windows user in a JSON file under the roaming AppData
 * folder. The password is encrypted with DPAPI for the current user and stored as Base64, so only
 * the same Windows account can read it back. Every failure is swallowed: TryLoad returns false,
 * and Save or Clear does nothing.
 */
#nullable disable
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Services
{
    public static class LoginRemember
    {
        private static string ConfigDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "talranix");
        private static string ConfigPath => Path.Combine(ConfigDir, "login-remember.json");

        public static bool TryLoad(out string username, out string password)
        {
            username = ""; password = "";
            try
            {
                // Returns false with both outputs empty when the file is missing, either field is
                // empty, or Base64 decoding or decryption fails. The username is set only after
                // decryption succeeds.
                if (!File.Exists(ConfigPath)) return false;
                var jo = JObject.Parse(File.ReadAllText(ConfigPath));
                var u = jo.Value<string>("username") ?? "";
                var p = jo.Value<string>("password") ?? "";
                if (string.IsNullOrEmpty(u) || string.IsNullOrEmpty(p)) return false;

                var bytes = ProtectedData.Unprotect(Convert.FromBase64String(p), null, DataProtectionScope.CurrentUser);
                username = u;
                password = Encoding.UTF8.GetString(bytes);
                return true;
            }
            catch { return false; }
        }

        public static void Save(string username, string password)
        {
            try
            {
                var secret = ProtectedData.Protect(Encoding.UTF8.GetBytes(password ?? ""), null, DataProtectionScope.CurrentUser);
                // savedAt is written for reference only; TryLoad never reads it.
                var jo = new JObject
                {
                    new JProperty("username", username ?? ""),
                    new JProperty("password", Convert.ToBase64String(secret)),
                    new JProperty("savedAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))
                };
                if (!Directory.Exists(ConfigDir)) Directory.CreateDirectory(ConfigDir);
                File.WriteAllText(ConfigPath, jo.ToString());
            }
            catch { }
        }

        public static void Clear()
        {
            try { if (File.Exists(ConfigPath)) File.Delete(ConfigPath); }
            catch { }
        }
    }
}
