/*
 * Loads brand settings from brand/oem.json under the running application's base directory and
 * shares them through one lazily created instance. Instance builds that object on first access
 * under a lock. Load reads the file through ReadRuntimeBrandOem, parses it as JSON and throws if a
 * required field is empty. Reload replaces the shared instance under the same lock. The static
 * path helpers build every brand asset location from the same base directory and folder name, so
 * they work without loading the file.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalraNix.Shared.Config
{
    /// <summary>
    /// OEM 品牌配置读取
    /// 从安装目录的 brand/oem.json 读取
    /// </summary>
    public class OemConfig
    {
        /// <summary>
        /// Stays null until the first Instance read or a Reload. Writes happen only while _lock is
        /// held.
        /// </summary>
        private static OemConfig _instance;
        private static readonly object _lock = new object();

        /// <summary>品牌标识（小写字母+数字+连字符）</summary>
        public string BrandName { get; set; } = "talranix";
        /// <summary>品牌显示名</summary>
        public string ProductName { get; set; }
        public string Company { get; set; }
        public string InstallDir { get; set; }
        /// <summary>品牌默认端口（oem.json 中 "port"，缺省 9800）</summary>
        public int Port { get; set; }
        /// <summary>官网域名（oem.json 中 "website"）</summary>
        public string Website { get; set; }

        public static OemConfig Instance
        {
            get
            {
                // Double-checked locking: the outer test skips the lock once an instance exists,
                // and the inner test stops two threads that both saw null from each calling Load.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            // If Load throws, the exception leaves the getter and _instance stays
                            // null, so the next access tries to load again.
                            _instance = Load();
                        }
                    }
                }
                return _instance;
            }
        }

        // 必须从安装目录的 brand/oem.json 读取
        // 缺少必填字段时抛异常，初始化失败明确暴露
        private static OemConfig Load()
        {
            string json = ReadRuntimeBrandOem();
            var obj = JObject.Parse(json);

            var cfg = new OemConfig
            {
                ProductName = obj.Value<string>("productName"),
                Company = obj.Value<string>("company"),
                InstallDir = obj.Value<string>("installDir"),
                Port = obj.Value<int?>("port") ?? 9800
            };
            // Website is optional and becomes "" rather than null; ProductName, Company and
            // InstallDir get no such default.
            cfg.Website = obj.Value<string>("website") ?? "";

            // Only these three fields are required. An empty string counts as missing, and a
            // present but empty value throws the same exception.
            if (string.IsNullOrEmpty(cfg.ProductName))
                throw new InvalidDataException("oem.json 缺少 productName 字段");
            if (string.IsNullOrEmpty(cfg.Company))
                throw new InvalidDataException("oem.json 缺少 company 字段");
            if (string.IsNullOrEmpty(cfg.InstallDir))
                throw new InvalidDataException("oem.json 缺少 installDir 字段");

            return cfg;
        }

        // ---------- BRAND 目录统一访问函数 ----------

        public const string BRAND_DIR_NAME = "brand";
        public const string OEM_FILE_NAME = "oem.json";
        public const string APPICON_FILE_NAME = "app.ico";
        public const string LOGO_FILE_NAME = "logo.png";

        /// <summary>安装目录 brand/ 子目录绝对路径</summary>
        public static string GetRuntimeBrandDir()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, BRAND_DIR_NAME);
        }

        /// <summary>安装目录 brand/oem.json 绝对路径</summary>
        public static string GetRuntimeOemPath()
        {
            return Path.Combine(GetRuntimeBrandDir(), OEM_FILE_NAME);
        }

        /// <summary>安装目录 brand/app.ico 绝对路径</summary>
        public static string GetRuntimeAppIconPath()
        {
            return Path.Combine(GetRuntimeBrandDir(), APPICON_FILE_NAME);
        }

        /// <summary>安装目录 brand/logo.png 绝对路径</summary>
        public static string GetRuntimeLogoPath()
        {
            return Path.Combine(GetRuntimeBrandDir(), LOGO_FILE_NAME);
        }

        // 运行时唯一来源：安装目录 brand/oem.json
        // 文件缺失时立即抛异常（FileNotFoundException），不做回退
        private static string ReadRuntimeBrandOem()
        {
            // Builds the same path that GetRuntimeOemPath returns.
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, BRAND_DIR_NAME, OEM_FILE_NAME);
            if (!File.Exists(path))
                throw new FileNotFoundException($"品牌配置文件不存在: {path}，请确认安装包正确释放了 {BRAND_DIR_NAME} 资源");
            return File.ReadAllText(path);
        }

        /// <summary>
        /// Rereads and revalidates the file. If Load throws, the assignment never runs and the
        /// previous instance stays in place.
        /// </summary>
        public static void Reload()
        {
            lock (_lock)
            {
                _instance = Load();
            }
        }
    }
}
