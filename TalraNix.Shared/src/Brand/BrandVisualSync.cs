/*
 * Keeps logo.png and app.ico in a brand folder current. At startup it copies them from files
 * beside the program or from embedded resources. It can also download them from a service. The
 * startup sync uses a version stamp file, so a matching version with both images present skips all
 * copying. Downloads are throttled per file through a shared, lock-guarded table: a success or 304
 * waits 10 minutes and a failure waits 5. Embedded extraction and downloads write to a .tmp file
 * first, and every path replaces the target only when FilesEqual reports different bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using TalraNix.Shared.Config;

namespace TalraNix.Shared.Brand
{
    /// <summary>
    /// 外观资源与程序同版本：优先从 brand-centre 下载，其次内置资源。
    /// 写入 &lt;程序目录&gt;\brand\（OemConfig.BrandDir）。
    /// </summary>
    public static class BrandVisualSync
    {
        private const string StampFileName = ".brand-visual-stamp";
        /// <summary>
        /// Both the startup sync and the download loop iterate this list, and the stamp check
        /// separately requires these two names to exist.
        /// </summary>
        private static readonly string[] VisualFiles = new[] { "logo.png", "app.ico" };

        // 每个文件独立步调：加载外观不互相拖累；缺少/失败时较短间隔重试自愈
        private static readonly Dictionary<string, CheckState> _checkStates
            = new Dictionary<string, CheckState>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards _checkStates, which is static and so shared by every caller in the process.
        /// </summary>
        private static readonly object _checkLock = new object();
        /// <summary>
        /// Minutes before a file is checked again: OkThrottleMinutes after a success or 304,
        /// FailThrottleMinutes after any failure.
        /// </summary>
        private const int OkThrottleMinutes = 10;
        private const int FailThrottleMinutes = 5;

        /// <summary>
        /// Per-file record of the last check time in UTC and its outcome; MarkChecked replaces it
        /// with a fresh instance each time.
        /// </summary>
        private sealed class CheckState
        {
            public DateTime LastCheckUtc;
            public bool Ok;
        }

        /// <summary>当前程序版本号（编译 AssemblyVersion）。</summary>
        public static string GetProductVersion()
        {
            try
            {
                // Returns "0" when no entry assembly or version is available, and any exception
                // also yields "0".
                var v = Assembly.GetEntryAssembly()?.GetName().Version;
                if (v == null) return "0";
                return v.Revision > 0
                    ? string.Format("{0:D4}.{1:D2}.{2:D2}.{3}", v.Major, v.Minor, v.Build, v.Revision)
                    : string.Format("{0}.{1}.{2}", v.Major, v.Minor, v.Build);
            }
            catch { return "0"; }
        }

        /// <summary>
        /// 启动时：从安装包附带文件或内置资源落到 brand 目录（版本戳不一致才重写图片）。
        /// </summary>
        public static bool SyncBundledToBrandDir(string appBaseDir, Assembly assembly = null)
        {
            // Returns true only when an image or the stamp was written; false covers empty input,
            // an uncreatable folder and the already-current case.
            if (string.IsNullOrEmpty(appBaseDir)) return false;

            var brandDir = Path.Combine(appBaseDir, "brand");
            try
            {
                Directory.CreateDirectory(brandDir);
            }
            catch
            {
                return false;
            }

            var stampPath = Path.Combine(brandDir, StampFileName);
            var stamp = GetProductVersion();
            try
            {
                var current = File.Exists(stampPath)
                    ? File.ReadAllText(stampPath).Trim()
                    : "";
                // All work is skipped only if the stamp equals the running version and both images
                // exist; a stamp read error falls through to a full resync.
                if (current == stamp &&
                    File.Exists(Path.Combine(brandDir, "logo.png")) &&
                    File.Exists(Path.Combine(brandDir, "app.ico")))
                {
                    return false;
                }
            }
            catch { }

            bool changed = false;
            foreach (var fileName in VisualFiles)
            {
                var dest = Path.Combine(brandDir, fileName);
                // The app-folder file is tried first. TryCopyIfDifferent returns false both when
                // it is absent and when dest already matches. Either case moves on to the embedded
                // resource if an assembly was given.
                if (TryCopyIfDifferent(Path.Combine(appBaseDir, fileName), dest))
                    changed = true;
                else if (assembly != null && TryExtractEmbedded(assembly, fileName, dest))
                    changed = true;
            }

            try
            {
                // The stamp is rewritten when any image changed or the version differs, so a
                // version bump with identical images still returns true once.
                var prevStamp = File.Exists(stampPath) ? File.ReadAllText(stampPath).Trim() : "";
                if (changed || prevStamp != stamp)
                {
                    File.WriteAllText(stampPath, stamp);
                    return true;
                }
            }
            catch
            {
                // If the stamp cannot be written, only image changes are reported; the stamp stays
                // stale, so the next start checks again.
                if (changed) return true;
            }

            return changed;
        }

        /// <summary>每个文件独立节流的判定（不互相拖累）。缺少本地文件或上次失败可重试。</summary>
        private static bool ShouldCheck(string fileName)
        {
            // A file never checked is due immediately. Otherwise the wait depends on the last
            // outcome: a failure marked 5 minutes ago is due again now, while a success waits 10
            // minutes.
            lock (_checkLock)
            {
                CheckState st;
                if (!_checkStates.TryGetValue(fileName, out st))
                    return true;
                double minutes = st.Ok ? OkThrottleMinutes : FailThrottleMinutes;
                return (DateTime.UtcNow - st.LastCheckUtc).TotalMinutes >= minutes;
            }
        }

        private static void MarkChecked(string fileName, bool ok)
        {
            lock (_checkLock)
            {
                _checkStates[fileName] = new CheckState { LastCheckUtc = DateTime.UtcNow, Ok = ok };
            }
        }

        /// <summary>
        /// 从品牌中心下载外观文件并同版本：网络字节/Last-Modified 与本地不一致才替换。
        /// 每个文件独立 GET（304 或校验和相同则跳过），节流按文件独立且成败区分。
        /// </summary>
        public static bool TryDownloadFromService(string serviceBaseUrl, int timeoutMs = 5000)
        {
            if (string.IsNullOrWhiteSpace(serviceBaseUrl)) return false;

            // The target folder comes from OemConfig.GetRuntimeBrandDir, not from an argument as
            // in SyncBundledToBrandDir.
            var brandDir = OemConfig.GetRuntimeBrandDir();
            try
            {
                Directory.CreateDirectory(brandDir);
            }
            catch
            {
                return false;
            }

            // Trailing slashes are removed so the URL is base + "/api/brand/" + file name with a
            // single separator.
            serviceBaseUrl = serviceBaseUrl.TrimEnd('/');
            var anyChanged = false;
            foreach (var fileName in VisualFiles)
            {
                // A file inside its throttle window is skipped without touching its state, so one
                // file's failures do not delay the other.
                if (!ShouldCheck(fileName)) continue;

                var dest = Path.Combine(brandDir, fileName);
                var tmp = dest + ".tmp";

                bool existed = false;
                // A missing or zero-length local file counts as absent, so no If-Modified-Since is
                // sent and the full file is requested.
                try { existed = File.Exists(dest) && new FileInfo(dest).Length > 0; } catch { }

                try
                {
                    var req = (HttpWebRequest)WebRequest.Create(serviceBaseUrl + "/api/brand/" + fileName);
                    req.Method = "GET";
                    req.Timeout = timeoutMs;
                    req.ReadWriteTimeout = timeoutMs;
                    req.UserAgent = "talranix-brand-sync";
                    // BypassCache keeps the system HTTP cache from answering, so every request
                    // reaches the server.
                    req.CachePolicy = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.BypassCache);

                    if (existed)
                    {
                        // The local write time is sent as If-Modified-Since; the Last-Modified
                        // alignment after each download keeps it in step with the server.
                        try { req.IfModifiedSince = File.GetLastWriteTimeUtc(dest); } catch { }
                    }

                    HttpWebResponse resp = null;
                    try
                    {
                        resp = (HttpWebResponse)req.GetResponse();
                    }
                    catch (WebException webEx)
                    {
                        // HttpWebRequest raises a 304 as a WebException, so it is handled here as
                        // a success. Any other error is rethrown to the outer catch, which records
                        // a failure.
                        if (webEx.Response is HttpWebResponse r304 && r304.StatusCode == HttpStatusCode.NotModified)
                        {
                            try { r304.Close(); } catch { }
                            MarkChecked(fileName, true);
                            continue;
                        }
                        throw;
                    }

                    using (resp)
                    {
                        if (resp.StatusCode == HttpStatusCode.NotModified)
                        {
                            MarkChecked(fileName, true);
                            continue;
                        }
                        // Any other status counts as a failure and leaves the existing file
                        // untouched.
                        if (resp.StatusCode != HttpStatusCode.OK)
                        {
                            MarkChecked(fileName, false);
                            continue;
                        }

                        using (var netStream = resp.GetResponseStream())
                        {
                            if (netStream == null)
                            {
                                MarkChecked(fileName, false);
                                continue;
                            }
                            // Downloading into a .tmp file first means a broken transfer never
                            // overwrites the current image.
                            using (var fs = File.Create(tmp))
                                netStream.CopyTo(fs);
                        }

                        // An empty body is treated as a failure rather than replacing an image
                        // with nothing.
                        if (new FileInfo(tmp).Length == 0)
                        {
                            try { File.Delete(tmp); } catch { }
                            MarkChecked(fileName, false);
                            continue;
                        }

                        // The file is replaced only when the bytes differ. File.Move cannot
                        // overwrite, so the old file is deleted first.
                        if (!File.Exists(dest) || !FilesEqual(tmp, dest))
                        {
                            if (File.Exists(dest))
                            {
                                try { File.Delete(dest); } catch { }
                            }
                            File.Move(tmp, dest);
                            anyChanged = true;
                        }
                        else
                        {
                            try { File.Delete(tmp); } catch { }
                        }

                        // 本地时间戳对齐服务端 Last-Modified（东八区等时区修正），
                        // 避免下次发起无意义 304 往返。
                        try
                        {
                            var lm = resp.LastModified;
                            // The timestamp is aligned even when the bytes matched; Last-Modified
                            // values before 1980 are ignored.
                            if (lm.Year >= 1980)
                                File.SetLastWriteTimeUtc(dest, lm.ToUniversalTime());
                        }
                        catch { }
                        MarkChecked(fileName, true);
                    }
                }
                catch
                {
                    // Any exception, including a rethrown WebException or a failed move, removes
                    // the temp file and starts the shorter failure throttle.
                    try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                    MarkChecked(fileName, false);
                }
            }
            // True if at least one file was replaced during this call.
            return anyChanged;
        }

        // ── 内部 ────────────────────────────────────────────

        private static bool TryCopyIfDifferent(string source, string dest)
        {
            // Overwrites dest directly without a temp file; any copy error yields false.
            if (!File.Exists(source)) return false;
            try
            {
                if (File.Exists(dest) && FilesEqual(source, dest)) return false;
                File.Copy(source, dest, true);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool TryExtractEmbedded(Assembly assembly, string fileName, string dest)
        {
            if (assembly == null) return false;
            foreach (var name in assembly.GetManifestResourceNames())
            {
                // Resources are matched by name suffix, so namespace-prefixed manifest names
                // match. A match that throws cleans up its temp file and moves on to the next
                // match.
                if (name.EndsWith(fileName, StringComparison.OrdinalIgnoreCase) ||
                    name.EndsWith("." + fileName, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        using (var stream = assembly.GetManifestResourceStream(name))
                        {
                            if (stream == null) continue;
                            var tmp = dest + ".tmp";
                            using (var fs = File.Create(tmp))
                                stream.CopyTo(fs);

                            // Identical content counts as unchanged: the temp copy is discarded
                            // and false is returned without trying other matches.
                            if (File.Exists(dest) && FilesEqual(tmp, dest))
                            {
                                File.Delete(tmp);
                                return false;
                            }

                            if (File.Exists(dest))
                                File.Delete(dest);
                            File.Move(tmp, dest);
                            return true;
                        }
                    }
                    catch
                    {
                        try
                        {
                            if (File.Exists(dest + ".tmp")) File.Delete(dest + ".tmp");
                        }
                        catch { }
                    }
                }
            }
            return false;
        }

        private static bool FilesEqual(string pathA, string pathB)
        {
            try
            {
                // Both files are read fully into memory. Any read error returns false, which
                // callers treat as different and so replace the target.
                var a = File.ReadAllBytes(pathA);
                var b = File.ReadAllBytes(pathB);
                if (a.Length != b.Length) return false;
                for (int i = 0; i < a.Length; i++)
                    if (a[i] != b[i]) return false;
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
