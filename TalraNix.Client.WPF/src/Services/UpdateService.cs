/*
 * Checks for, downloads and launches client upgrades. CheckUpdateAsync asks the configured store
 * service first. Only when that request or its JSON fails does it try the storage bucket, then the
 * management-center endpoint, each read for version, downloadUrl and notes and compared with the
 * running assembly version. Outcomes, including failed checks, come back as an UpdateCheckResult
 * carrying a channel name and CheckError. A caller then passes DownloadUrl to DownloadUpdateAsync,
 * which streams the package to disk with percent progress, and the saved zip to RunUpdater, which
 * starts a separate updater process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Themes;

namespace TalraNix.Client.WPF.Services;

/// <summary>
/// A result with CheckError set never offers an update; when no remote version is known,
/// RemoteVersion repeats the current one.
/// </summary>
public class UpdateCheckResult
{
    public bool HasUpdate { get; set; }
    public string? RemoteVersion { get; set; }
    public string? UpdateDescription { get; set; }
    public string? DownloadUrl { get; set; }
    public string? Channel { get; set; }
    public string? VersionUrl { get; set; }
    public string? CurrentVersion { get; set; }
    public string? CheckError { get; set; }
    /// <summary>升级包大小（字节，0=未知）。来自服务端 /api/system/client-upgrade/version.json，供下载前向用户确认体积。</summary>
    public long FileSize { get; set; }
}

/// <summary>
/// 升级服务：先问本店服务端；服务端未配置或不可达时，
/// 退回外部存储桶，再退回管理中心 443 备用通道。
/// 当前客户端比服务端配套版本还高时不提示升级，防止降级。
/// </summary>
public class UpdateService
{
    private const string BucketBaseUrl = "http://storage.example:9000/pro";
    private const string UpgradeAppDir = "pro-client-upgrade";

    private const string ServiceUpgradeApiPath = "/api/system/client-upgrade/version.json";
    /// <summary>
    /// One shared client for every call; its ten-minute timeout also bounds the version requests.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };

    private const string SaasFallbackBase = "https://admin.example";

    /// <summary>
    /// 检查更新：配置了本店服务端地址时先问服务端，
    /// 服务端请求或解析失败再走存储桶 / 管理中心备用通道。
    /// </summary>
    public async Task<UpdateCheckResult> CheckUpdateAsync(UpdateChannel channel, string? saasUrl = null)
    {
        var ver = Assembly.GetExecutingAssembly().GetName().Version!;
        // Rebuilt from its four components and used for the comparisons and for the version text
        // reported in each result.
        var currentVersion = new Version(ver.Major, ver.Minor, ver.Build, ver.Revision);
        var currentVersionStr = currentVersion.ToString();

        string? baseUrl = null;
        // A failing config read counts as no address; the trailing slash is trimmed so the API
        // path joins with one slash.
        try { baseUrl = ConnectionConfig.Instance.BaseUrl?.Trim().TrimEnd('/'); } catch { }

        if (!string.IsNullOrEmpty(baseUrl))
        {
            // A null result means unreachable or unreadable and falls through to the bucket path;
            // any other result, even one without an update, is final.
            var r = await CheckFromServiceAsync(baseUrl!, currentVersion, currentVersionStr);
            if (r != null) return r;
        }

        return await CheckProductionAsync(currentVersion, currentVersionStr);
    }

    private async Task<UpdateCheckResult?> CheckFromServiceAsync(string baseUrl, Version currentVersion, string currentVersionStr)
    {
        // The t query in Unix seconds makes the URL differ between seconds, to avoid cached
        // copies.
        var requestUrl = baseUrl + ServiceUpgradeApiPath + "?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        string body;
        try { body = await _http.GetStringAsync(requestUrl); }
        catch { return null; }

        string remoteVersionStr, downloadUrl, notes, serviceVersion;
        long fileSize;
        try
        {
            var json = JObject.Parse(body);
            remoteVersionStr = json.Value<string>("version") ?? "";
            downloadUrl = json.Value<string>("downloadUrl") ?? "";
            // updateDescription wins over releaseNotes; a missing fileSize gives 0, meaning
            // unknown.
            notes = json.Value<string>("updateDescription")
                 ?? json.Value<string>("releaseNotes") ?? "";
            serviceVersion = json.Value<string>("serviceVersion") ?? "";
            fileSize = json.Value<long?>("fileSize") ?? 0L;
        }
        catch { return null; }

        // A reachable service with no usable version returns a final no-update result rather than
        // null, so no fallback is tried.
        if (string.IsNullOrEmpty(remoteVersionStr) || !Version.TryParse(remoteVersionStr, out var remoteVersion))
        {
            // 服务端在线但还没放客户端升级包
            return new UpdateCheckResult
            {
                HasUpdate = false, RemoteVersion = currentVersionStr, CurrentVersion = currentVersionStr,
                Channel = "本店服务端", VersionUrl = requestUrl,
                CheckError = "服务端未配置客户端升级包"
            };
        }

        // 防降级：客户端高于服务端配套版本时不升级，提示先升级服务端。
        if (remoteVersion < currentVersion)
        {
            var verNote = string.IsNullOrEmpty(serviceVersion) ? "" : $"（服务端 {serviceVersion}）";
            return new UpdateCheckResult
            {
                HasUpdate = false, RemoteVersion = remoteVersionStr, CurrentVersion = currentVersionStr,
                Channel = "本店服务端", VersionUrl = requestUrl,
                CheckError = $"当前客户端 {currentVersionStr} 高于本店服务端配套版本 {remoteVersionStr}{verNote}，请先在服务端程序里点「检查更新」升级服务端，否则部分功能可能不可用"
            };
        }

        // Resolve relative download URLs against the service base URL.
        if (!string.IsNullOrEmpty(downloadUrl) && !downloadUrl.StartsWith("http"))
            downloadUrl = baseUrl + (downloadUrl.StartsWith("/") ? "" : "/") + downloadUrl;

        // Relative download paths were joined to the base just above, so "pkg/a.zip" becomes base
        // + "/pkg/a.zip"; an equal version also reaches here, with HasUpdate false.
        return new UpdateCheckResult
        {
            HasUpdate = remoteVersion > currentVersion,
            RemoteVersion = remoteVersionStr,
            UpdateDescription = notes,
            DownloadUrl = downloadUrl,
            CurrentVersion = currentVersionStr,
            Channel = "本店服务端",
            VersionUrl = requestUrl,
            FileSize = fileSize
        };
    }

    private async Task<UpdateCheckResult> CheckProductionAsync(Version currentVersion, string currentVersionStr)
    {
        // Fallback source: a version.json under the upgrade folder of the bucket.
        var requestUrl = BucketBaseUrl + "/" + UpgradeAppDir + "/version.json?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        string remoteVersionStr = "", downloadUrl = "", notes = "";
        bool viaProxy = false;
        try
        {
            var body = await _http.GetStringAsync(requestUrl);
            var json = JObject.Parse(body);
            remoteVersionStr = json.Value<string>("version") ?? "";
            downloadUrl = json.Value<string>("downloadUrl") ?? "";
            notes = json.Value<string>("updateDescription")
                 ?? json.Value<string>("releaseNotes") ?? "";
        }
        catch (Exception ex)
        {
            // 存储桶直连失败 → 走管理中心 443 HTTPS 备用通道
            try
            {
                // Any failure of the bucket request or its parsing switches to the
                // management-center endpoint.
                var proxyUrl = SaasFallbackBase + "/api/update/version?app=" + UpgradeAppDir + "&t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                var proxyBody = await _http.GetStringAsync(proxyUrl);
                var json2 = JObject.Parse(proxyBody);
                remoteVersionStr = json2.Value<string>("version") ?? "";
                downloadUrl = json2.Value<string>("downloadUrl") ?? "";
                notes = json2.Value<string>("updateDescription")
                     ?? json2.Value<string>("releaseNotes") ?? "";
                // The result then reports the address that actually answered.
                requestUrl = proxyUrl;
                viaProxy = true;
            }
            catch
            {
                // When both fail, the result is labelled as the bucket channel and carries the
                // bucket's exception message.
                return new UpdateCheckResult
                {
                    HasUpdate = false, RemoteVersion = currentVersionStr, CurrentVersion = currentVersionStr,
                    Channel = "外部存储桶(过渡通道)", VersionUrl = requestUrl, CheckError = "存储桶版本请求失败: " + ex.Message
                };
            }
        }
        var channelName = viaProxy ? "正式通道(管理中心备用443)" : "外部存储桶(过渡通道)";

        if (string.IsNullOrEmpty(remoteVersionStr))
        {
            return new UpdateCheckResult
            {
                HasUpdate = false, RemoteVersion = currentVersionStr, CurrentVersion = currentVersionStr,
                Channel = channelName, VersionUrl = requestUrl,
                CheckError = "存储桶尚未发布正式版本（pro/pro-client-upgrade）"
            };
        }

        if (!Version.TryParse(remoteVersionStr, out var remoteVersion))
        {
            return new UpdateCheckResult
            {
                HasUpdate = false, RemoteVersion = remoteVersionStr, CurrentVersion = currentVersionStr,
                Channel = channelName, VersionUrl = requestUrl, CheckError = $"远程版本号格式错误: {remoteVersionStr}"
            };
        }

        // Unlike the service path, an older remote version here gives no error, just no update.
        if (remoteVersion <= currentVersion)
        {
            return new UpdateCheckResult
            {
                HasUpdate = false, RemoteVersion = remoteVersionStr, CurrentVersion = currentVersionStr,
                Channel = channelName, VersionUrl = requestUrl
            };
        }

        // 备用通道：把文件名映射为管理中心转存下载 URL
        if (viaProxy)
        {
            // Through the proxy only the file name is kept and sent to its download endpoint: an
            // absolute URL ending in /dir/pkg.zip?v=1 reduces to pkg.zip, and a bare name passes
            // through unchanged.
            var file = downloadUrl;
            if (file.StartsWith("http"))
            {
                try { var segments = new Uri(file).Segments; file = segments[segments.Length - 1]; } catch { }
                // Removes any query part still left on the name.
                var qPos = file.IndexOf('?');
                if (qPos >= 0) file = file.Substring(0, qPos);
            }
            downloadUrl = SaasFallbackBase + "/api/update/download?app=" + UpgradeAppDir + "&file=" + Uri.EscapeDataString(file);
        }
        else if (!string.IsNullOrEmpty(downloadUrl) && !downloadUrl.StartsWith("http"))
        {
            // A relative name from the bucket is placed under the upgrade folder.
            downloadUrl = $"{BucketBaseUrl}/{UpgradeAppDir}/{downloadUrl}";
        }

        // FileSize is left at 0 on this path, so the size counts as unknown.
        return new UpdateCheckResult
        {
            HasUpdate = true,
            RemoteVersion = remoteVersionStr,
            UpdateDescription = notes,
            DownloadUrl = downloadUrl,
            CurrentVersion = currentVersionStr,
            Channel = channelName,
            VersionUrl = requestUrl
        };
    }

    public async Task DownloadUpdateAsync(string downloadUrl, string savePath, Action<int> onProgress)
    {
        // ResponseHeadersRead：收到响应头就开始逐块读，内存占用恒定，
        // 避免大包整文件进内存
        using var response = await _http.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead);
        if (!response.IsSuccessStatusCode)
            throw new System.Exception($"下载失败({(int)response.StatusCode})");

        // Without a Content-Length header, only the final 100 is reported.
        var totalBytes = response.Content.Headers.ContentLength ?? 0;
        using var stream = await response.Content.ReadAsStreamAsync();
        // FileMode.Create overwrites an existing file at savePath.
        using var fileStream = new FileStream(savePath, FileMode.Create, FileAccess.Write, FileShare.None);

        var buffer = new byte[81920];
        long bytesRead = 0;
        int read;
        while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
        {
            await fileStream.WriteAsync(buffer, 0, read);
            bytesRead += read;
            // For example, 5,000,000 of 20,000,000 bytes reports 25; multiplying before dividing
            // keeps whole-percent precision.
            if (totalBytes > 0)
                onProgress?.Invoke((int)(bytesRead * 100 / totalBytes));
        }
        // Sent once after the stream ends, whether or not the length was known.
        onProgress?.Invoke(100);
    }

    public void RunUpdater(string zipPath)
    {
        // 优先用升级包里自带的 Updater（解到临时目录），没有再用安装目录下的
        var tempDir = Path.Combine(Path.GetTempPath(), "talranix_Updater_" + Guid.NewGuid().ToString("N").Substring(0, 8));
        // This runs before the try, so a failure here reaches the caller instead of the message
        // box.
        Directory.CreateDirectory(tempDir);

        try
        {
            // With no zip present, extraction is skipped and the installed updater is used.
            if (File.Exists(zipPath))
            {
                using var zip = ZipFile.OpenRead(zipPath);
                foreach (var entry in zip.Entries)
                {
                    if (!entry.FullName.StartsWith("Updater/", StringComparison.OrdinalIgnoreCase) && entry.FullName != "Updater") continue;

                    // The Updater prefix is removed, so Updater/talranix.Updater.exe lands
                    // directly in tempDir.
                    var target = Path.Combine(tempDir, entry.FullName.Replace("Updater/", "").Replace("Updater\\", ""));
                    var targetDir = Path.GetDirectoryName(target);
                    if (!Directory.Exists(targetDir)) Directory.CreateDirectory(targetDir);
                    // Directory entries have an empty Name, so only their folder is created.
                    if (string.IsNullOrEmpty(entry.Name)) continue;

                    // A file that fails to copy is skipped; if that was the updater itself, the
                    // installed one is used.
                    try
                    {
                        using var src = entry.Open();
                        using var dst = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None);
                        src.CopyTo(dst);
                    }
                    catch { }
                }
            }

            var updaterSrc = Path.Combine(tempDir, "talranix.Updater.exe");
            if (!File.Exists(updaterSrc))
                updaterSrc = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updater", "talranix.Updater.exe");

            // With no updater in either place, nothing starts and no message is shown.
            if (File.Exists(updaterSrc))
            {
                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                // Doubling a trailing backslash keeps it from escaping the closing quote when the
                // updater parses its command line.
                if (baseDir.EndsWith("\\")) baseDir += "\\";
                var pid = "talranix.Client";
                var exe = "talranix.Client.exe";
                // Arguments in order: the pid value, install folder, zip path, exe name, and 1 or
                // 0 for the dark theme.
                var info = new ProcessStartInfo
                {
                    FileName = updaterSrc,
                    Arguments = $"\"{pid}\" \"{baseDir}\" \"{zipPath}\" \"{exe}\" \"{(ThemeManager.IsDark ? "1" : "0")}\"",
                    UseShellExecute = false
                };
                // 主程序只下载 zip，Updater 进程负责解压、替换与重启
                Process.Start(info);
            }
        }
        catch (Exception ex)
        {
            // Errors from opening the zip or starting the process end up here and are not
            // rethrown.
            MessageBox.Show($"启动更新程序失败: {ex.Message}", "更新错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
