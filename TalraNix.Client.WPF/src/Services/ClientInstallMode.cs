/*
 * Sets the install mode once per process from install_mode.txt next to the executable, and Allows
 * filters menu keys against that mode.
 */
using System;
using System.IO;

namespace TalraNix.Client.WPF.Services
{
    /// <summary>收银端 / 管理端 / 完整版 菜单过滤</summary>
    public static class ClientInstallMode
    {
        public const string Cashier = "cashier";
        public const string Admin = "admin";
        public const string Full = "full";

        public static readonly string Current = Read();

        public static bool IsCashierOnly { get { return Current == Cashier; } }
        public static bool IsAdminOnly { get { return Current == Admin; } }

        public static bool Allows(string menuKey)
        {
            // An empty key is always shown. Cashier mode shows only "cashier" keys, admin mode
            // shows every key except those, and full mode shows all.
            if (string.IsNullOrEmpty(menuKey)) return true;
            if (Current == Cashier) return menuKey == Cashier;
            if (Current == Admin) return menuKey != Cashier;
            return true;
        }

        private static string Read()
        {
            try
            {
                var f = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "install_mode.txt");
                if (!File.Exists(f)) return Full;
                var v = (File.ReadAllText(f) ?? "").Trim().ToLowerInvariant();
                // The text is trimmed and lowercased, so " Admin" selects admin. Any other text, a
                // missing file or a read error gives full.
                return (v == Cashier || v == Admin) ? v : Full;
            }
            catch { }
            return Full;
        }
    }
}
