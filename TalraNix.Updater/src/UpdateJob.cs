/*
 * Runs one client update as four ordered stages: an optional download, waiting for the running
 * client to exit (asking it to close, then killing it), unpacking the zip over the install folder,
 * and starting the client again. Each stage is an UpdateStage object, and every state or detail
 * change goes through Set, which raises Changed. A stage that throws records its message in Error
 * and ends the chain, so no later stage runs. FromArgs chooses between two command-line layouts,
 * and only the four-argument one fills DownloadUrl and so turns on the download stage.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using TalraNix.Shared.Security;

namespace TalraNix.Updater
{
    /// <summary>
    /// 一次升级任务：下载 → 等待程序退出 → 解压替换 → 重启。
    /// 各步骤只改 UpdateStage 数据，界面由 UpdateForm 负责刷新。
    /// </summary>
    public class UpdateJob
    {
        /// <summary>客户端进程标识（进程名或 exe 名）</summary>
        public string ClientId { get; set; }
        public string InstallDir { get; set; }
        public string ZipPath { get; set; }
        /// <summary>
        /// The client is looked up and restarted under this default name when the four-argument
        /// layout gives no name of its own.
        /// </summary>
        public string ClientExe { get; set; } = "talranix.Client.exe";
        public bool Dark { get; set; }
        public string RemoteVersion { get; set; }
        /// <summary>智能应用控制是否开启</summary>
        public bool Sac { get; set; }
        /// <summary>备用升级（4 参数）时由升级程序自己下载</summary>
        public string DownloadUrl { get; set; }

        public readonly UpdateStage StageDownload = new UpdateStage("下载更新包");
        public readonly UpdateStage StageWait = new UpdateStage("等待程序退出");
        public readonly UpdateStage StageExtract = new UpdateStage("解压替换文件");
        public readonly UpdateStage StageRestart = new UpdateStage("重启程序");
        /// <summary>
        /// A new array is built on each read, always in pipeline order. The UpdateStage objects
        /// inside are the same ones the stages update, so a UI holding them sees every later
        /// change.
        /// </summary>
        public UpdateStage[] Stages => new[] { StageDownload, StageWait, StageExtract, StageRestart };

        /// <summary>失败原因（成功时为 null）</summary>
        public string Error { get; private set; }
        /// <summary>升级前安装目录里的程序版本</summary>
        public string OldVersion => _oldVersion ?? (_oldVersion = ReadVersion(Path.Combine(InstallDir, ClientExe)) ?? "-");
        private string _oldVersion;
        /// <summary>任一阶段状态变化时触发（可能来自后台线程）</summary>
        public event Action Changed;

        // 程序未自行退出时，宽限这么久后主动关闭
        private const int GraceMs = 5000;

        /// <summary>
        /// 解析命令行：
        /// 7 参数 "&lt;clientExe&gt;" "&lt;installDir&gt;" "&lt;zip&gt;" "&lt;clientExe&gt;" "&lt;dark 1/0&gt;" "&lt;remoteVersion&gt;" "&lt;sac 1/0&gt;"（后两个可缺省）；
        /// 4 参数 &lt;downloadUrl&gt; &lt;zip&gt; &lt;installDir&gt; &lt;version&gt;（备用升级，先下载）。
        /// 参数不足时返回 null。
        /// </summary>
        public static UpdateJob FromArgs(string[] args)
        {
            // A URL in the first slot picks the four-argument layout. Otherwise at least five
            // arguments are needed, so four arguments without a URL give null. A null args array
            // throws.
            if (args.Length >= 4 && (args[0].StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || args[0].StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
            {
                // Trailing slashes are trimmed so that the root built from InstallDir plus a
                // separator in ExtractPackage does not get a doubled separator.
                var f = new UpdateJob
                {
                    DownloadUrl = args[0],
                    ZipPath = args[1],
                    InstallDir = args[2].TrimEnd('\\', '/'),
                    RemoteVersion = args[3],
                    // 备用升级不带主题与智能应用控制标志，直接读本机状态
                    Sac = SmartAppControl.IsEnforced
                };
                f.ClientId = f.ClientExe;
                return f;
            }
            // With only five or six arguments the remote version is null and Sac is false. Both
            // flags count only the exact text "1".
            if (args.Length < 5) return null;
            return new UpdateJob
            {
                ClientId = args[0],
                InstallDir = args[1].TrimEnd('\\', '/'),
                ZipPath = args[2],
                ClientExe = args[3],
                Dark = args[4] == "1",
                RemoteVersion = args.Length > 5 ? args[5] : null,
                Sac = args.Length > 6 && args[6] == "1"
            };
        }

        /// <summary>依次执行各阶段，任一阶段失败即停止；返回是否全部成功</summary>
        public bool Run()
        {
            // Without a URL (the seven-argument layout) the zip must already exist at ZipPath, and
            // the download stage is only marked skipped.
            if (string.IsNullOrEmpty(DownloadUrl)) Set(StageDownload, StageState.Skipped, "已跳过");
            else if (!RunStage(StageDownload, "0%", Download)) return false;
            if (!RunStage(StageWait, "等待中", WaitForClientExit)) return false;
            // ApplyPackage is public so extraction can also be run on its own. Here it runs only
            // after the client has gone.
            if (!ApplyPackage()) return false;
            return RunStage(StageRestart, "启动中", RestartClient);
        }

        /// <summary>解压替换阶段：把更新包解压到安装目录</summary>
        public bool ApplyPackage() => RunStage(StageExtract, "解压中", ExtractPackage);

        // 执行一个阶段：成功时标记 Done 并显示步骤返回的详情，异常时标记 Failed 并记下原因
        private bool RunStage(UpdateStage stage, string activeText, Func<string> step)
        {
            Set(stage, StageState.Active, activeText);
            try
            {
                // The text returned by the step becomes the Done detail. Only the exception
                // message is kept in Error; the type and stack trace are dropped.
                Set(stage, StageState.Done, step());
                return true;
            }
            catch (Exception ex)
            {
                Error = ex.Message;
                Set(stage, StageState.Failed, "失败");
                return false;
            }
        }

        private void Set(UpdateStage stage, StageState state, string detail)
        {
            stage.State = state;
            stage.Detail = detail;
            // Handlers run synchronously on whichever thread called Set, before Set returns.
            Changed?.Invoke();
        }

        // ---------------- 下载（仅备用升级） ----------------
        private string Download()
        {
            // A null proxy makes WebClient connect directly and ignore any system proxy.
            using (var client = new WebClient { Proxy = null })
            {
                client.DownloadProgressChanged += (s, e) => Set(StageDownload, StageState.Active, e.ProgressPercentage + "%");
                // Blocks until the file is fully written. A failed download throws, and RunStage
                // then marks the stage Failed.
                client.DownloadFileTaskAsync(DownloadUrl, ZipPath).GetAwaiter().GetResult();
            }
            // The Done detail is the size of the downloaded file, e.g. 3,670,016 bytes → "3.5 MB".
            return FormatSize(new FileInfo(ZipPath).Length);
        }

        // ---------------- 等待程序退出 ----------------
        private string WaitForClientExit()
        {
            // Polls every 500 ms. Until 5 s have passed it only waits. At the first poll after 5 s
            // it asks each process to close its main window once. After 15 s it kills what is
            // still running, and after 20 s it throws. The detail reads "已退出" if the client left
            // on its own and "已关闭" if it left after the close request.
            var sw = Stopwatch.StartNew();
            bool closed = false;
            while (true)
            {
                var running = FindClient();
                if (running.Count == 0) return closed ? "已关闭" : "已退出";
                if (sw.ElapsedMilliseconds > GraceMs + 15000)
                    throw new Exception("程序仍在运行，无法替换文件，请手动退出后重试");
                if (sw.ElapsedMilliseconds > GraceMs)
                {
                    // 先请求关闭主窗口，10 秒后仍未退出则强制结束
                    Set(StageWait, StageState.Active, "正在关闭");
                    foreach (var p in running)
                    {
                        try
                        {
                            // A process that has already exited or cannot be accessed throws here.
                            // The error is ignored and the next poll decides.
                            if (closed && sw.ElapsedMilliseconds > GraceMs + 10000) p.Kill();
                            else if (!closed) p.CloseMainWindow();
                        }
                        catch { }
                    }
                    closed = true;
                }
                // The Process objects are disposed each round and looked up again on the next
                // poll.
                foreach (var p in running) p.Dispose();
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// 查找正在运行的客户端进程。Windows 下按进程名；Mono 下进程名是 mono 而非 exe 名，
        /// 所以再按 /proc/&lt;pid&gt;/cmdline 中的 exe 文件名匹配。
        /// </summary>
        private List<Process> FindClient()
        {
            // ClientId may be a name with or without ".exe", or a full path. For example,
            // "talranix.Client.exe" gives the name "talranix.Client" for the process lookup and
            // keeps the .exe form for the /proc match. "talranix.Client" gets ".exe" appended for
            // /proc.
            string exe = Path.GetFileName(ClientId ?? ClientExe);
            string name = exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? exe.Substring(0, exe.Length - 4) : exe;
            if (!exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) exe += ".exe";
            // The updater's own process is excluded so it never waits for or kills itself.
            int self = Process.GetCurrentProcess().Id;
            var found = Process.GetProcessesByName(name).Where(p => p.Id != self).ToList();
            // /proc is scanned only when the lookup by name found nothing and the /proc folder
            // exists.
            if (found.Count > 0 || !Directory.Exists("/proc")) return found;
            foreach (var dir in Directory.GetDirectories("/proc"))
            {
                int pid;
                // Entries under /proc whose name is not a number are skipped, and so is the
                // updater's own pid.
                if (!int.TryParse(Path.GetFileName(dir), out pid) || pid == self) continue;
                try
                {
                    // 程序本身：argv[0]，或 mono 之后第一个非选项参数（其余参数里出现 exe 名不算，例如本升级程序的参数）
                    var argv = File.ReadAllText(Path.Combine(dir, "cmdline")).Split('\0');
                    // A process with an empty command line yields an empty argv[0], which matches
                    // no exe name.
                    string prog = argv[0];
                    if (Path.GetFileName(prog).StartsWith("mono", StringComparison.Ordinal))
                        prog = argv.Skip(1).FirstOrDefault(a => !a.StartsWith("-")) ?? "";
                    if (string.Equals(Path.GetFileName(prog), exe, StringComparison.OrdinalIgnoreCase))
                        found.Add(Process.GetProcessById(pid));
                }
                catch { } // 进程已退出或无权读取
            }
            return found;
        }

        // ---------------- 解压替换 ----------------
        private string ExtractPackage()
        {
            if (!File.Exists(ZipPath)) throw new FileNotFoundException("找不到更新包: " + ZipPath);
            // GetFullPath keeps the trailing separator on root. BaseDirectory is trimmed of its
            // own, so both sides of the comparison below end without one.
            string root = Path.GetFullPath(InstallDir + Path.DirectorySeparatorChar);
            // 升级程序自己在安装目录的 Updater\ 里运行时，其文件被占用，跳过包内 Updater/ 条目
            string selfDir = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
            bool runningFromInstall = string.Equals(selfDir, Path.Combine(root, "Updater"), StringComparison.OrdinalIgnoreCase);
            int count = 0;
            try
            {
                using (var zip = ZipFile.OpenRead(ZipPath))
                {
                    foreach (var entry in zip.Entries)
                    {
                        string rel = entry.FullName.Replace('\\', '/');
                        // An entry with an empty name part is a folder entry. Its folder is
                        // created anyway when a file inside it is extracted.
                        if (string.IsNullOrEmpty(entry.Name)) continue; // 目录条目
                        if (runningFromInstall && rel.StartsWith("Updater/", StringComparison.OrdinalIgnoreCase)) continue;
                        // Existing files are overwritten. Files in the install folder that the
                        // package does not contain are left as they are.
                        string dst = Path.GetFullPath(Path.Combine(root, rel));
                        Directory.CreateDirectory(Path.GetDirectoryName(dst));
                        // 程序刚退出时文件可能还被占用，重试几次
                        for (int attempt = 1; ; attempt++)
                        {
                            // Up to five attempts, 500 ms apart. The fifth IOException is not
                            // caught and fails the stage, and any other exception type fails it at
                            // once.
                            try { entry.ExtractToFile(dst, true); break; }
                            catch (IOException) when (attempt < 5) { Thread.Sleep(500); }
                        }
                        count++;
                        Set(StageExtract, StageState.Active, count + " 个文件");
                    }
                }
            }
            catch (InvalidDataException ex)
            {
                // InvalidDataException comes from a zip that is unreadable, whether found on
                // opening or while extracting an entry. It is rethrown with a readable message.
                throw new Exception("更新包已损坏: " + ex.Message, ex);
            }
            // A package holding only folder entries, or only Updater/ entries while the updater
            // runs from the install folder, also counts as empty.
            if (count == 0) throw new Exception("更新包内容为空");
            return count + " 个文件";
        }

        // ---------------- 重启 ----------------
        private string RestartClient()
        {
            string exe = Path.Combine(InstallDir, ClientExe);
            if (!File.Exists(exe)) throw new FileNotFoundException("找不到程序: " + exe);
            // The new exe is started directly, without arguments, with the install folder as its
            // working directory.
            var p = Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = InstallDir, UseShellExecute = false });
            if (p == null) throw new Exception("无法启动程序");
            // 智能应用控制开启时，被拦截的新程序会秒退
            if (Sac && p.WaitForExit(3000))
                throw new Exception("新程序启动后立即退出，可能被 Windows「智能应用控制」拦截");
            // Reached right after the start when Sac is off. When Sac is on, it is reached only if
            // the process is still alive after 3 s; any earlier exit counts as blocked, whatever
            // its exit code.
            return "已启动";
        }

        private static string ReadVersion(string exePath)
        {
            // Reads the assembly version from the file without loading the assembly. A missing
            // file or a non-.NET file gives null.
            try { return AssemblyName.GetAssemblyName(exePath).Version.ToString(); }
            catch { return null; }
        }

        /// <summary>
        /// For example, 1,536 bytes → "1.5 KB" and 512 bytes → "512 B".
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes >= 1024 * 1024) return (bytes / 1024.0 / 1024.0).ToString("0.0") + " MB";
            if (bytes >= 1024) return (bytes / 1024.0).ToString("0.0") + " KB";
            return bytes + " B";
        }
    }
}
