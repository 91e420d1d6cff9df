/*
 * Runs an AI scale host process and talks to it over a named pipe with newline-delimited JSON, one
 * request and one reply at a time. GetOrCreate hands out one shared instance per plugin path. That
 * instance owns the host process handle, the pipe, and its reader and writer. Every command goes
 * through Send, which serializes callers with a semaphore, connects lazily, and after an I/O
 * failure reconnects and resends once. InitAIAsync starts the host if needed and checks its
 * status, while IsRunning probes the process or the pipe without waiting. The public async methods
 * run their blocking pipe calls on the thread pool.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalraNix.Client.WPF.Services
{
    /// <summary>
    /// SF AI 视觉秤服务：启动客户端目录下的 TalraNix.AiScale.Host.exe（--sdk-dir 指向 SFScalePlugin 目录），
    /// 经命名管道 TalraNix.AiScale.Host.v1 一次发一条 JSON 命令（一行一条，一问一答）。
    /// 宿主命令：ping / status / recognize / cap / activate / stop。
    /// </summary>
    public class SFAIService
    {
        private const string PIPE_NAME = "TalraNix.AiScale.Host.v1";
        private const string HOST_EXE = "TalraNix.AiScale.Host.exe";
        private const int CONNECT_TIMEOUT_MS = 10000;   // 宿主刚启动时要等它建好管道
        private const int PROBE_TIMEOUT_MS = 200;       // IsRunning 探测，不能久等（界面线程调用）

        /// <summary>
        /// Guards creating and replacing _instance, so concurrent callers with the same path get
        /// the same object.
        /// </summary>
        private static readonly object _instanceLock = new object();
        private static SFAIService _instance;

        /// <summary>
        /// Used as the GetOrCreate key; only its directory is passed to the host, as --sdk-dir.
        /// </summary>
        private readonly string _sfPluginExePath;
        // 宿主管道只有一个实例：所有请求串行走同一条连接
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// The pipe, reader and writer are set together in Connect and cleared together in
        /// CloseConnection. Each of those calls happens while _gate is held.
        /// </summary>
        private NamedPipeClientStream _pipe;
        private StreamReader _reader;
        private StreamWriter _writer;
        /// <summary>
        /// Set only by StartPlugin, so a host started some other way is seen only through the pipe
        /// probe.
        /// </summary>
        private Process _hostProcess;
        /// <summary>
        /// Written from thread-pool tasks and read from the UI, hence volatile.
        /// </summary>
        private volatile bool _initialized;

        /// <summary>初始化结束（成功与否, 说明）</summary>
        public event Action<bool, string> OnInitialized;

        private SFAIService(string sfPluginExePath)
        {
            _sfPluginExePath = sfPluginExePath;
        }

        /// <summary>
        /// 取共享实例；插件路径变了才新建。相机由 SDK 自己选，宿主没有相机参数，cameraIndex 传不过去。
        /// </summary>
        public static SFAIService GetOrCreate(string sfPluginExePath, int cameraIndex)
        {
            lock (_instanceLock)
            {
                // The path comparison ignores case; a different path gets a new instance.
                if (_instance == null || !string.Equals(_instance._sfPluginExePath, sfPluginExePath, StringComparison.OrdinalIgnoreCase))
                    _instance = new SFAIService(sfPluginExePath);
                return _instance;
            }
        }

        /// <summary>引擎已初始化（SDK 已加载且已激活）</summary>
        public bool IsInitialized => _initialized;

        /// <summary>宿主在运行：本服务启动的进程还活着，或能连上宿主管道</summary>
        public bool IsRunning
        {
            get
            {
                // Records that the process this service started has ended, so its handle and
                // connection can be dropped once the gate is held.
                bool exited = false;
                try
                {
                    // Exceptions from reading the process state are ignored, and the pipe check
                    // below decides instead.
                    var p = _hostProcess;
                    if (p != null)
                    {
                        if (!p.HasExited) return true;
                        exited = true;
                    }
                }
                catch { }

                // 正有请求在途，说明连接在用
                if (!_gate.Wait(0)) return true;
                try
                {
                    if (exited)
                    {
                        // Dropping the old process and connection makes the next Send connect to
                        // whatever host is now serving the pipe.
                        _hostProcess = null;
                        _initialized = false;
                        CloseConnection();
                    }
                    if (_pipe != null && _pipe.IsConnected) return true;
                    // Closes a disconnected pipe before probing, so Connect starts from empty
                    // fields.
                    CloseConnection();
                    try
                    {
                        // The short timeout keeps the UI thread responsive; a successful probe
                        // leaves the connection open for the next Send to reuse.
                        Connect(PROBE_TIMEOUT_MS);
                        return true;
                    }
                    catch
                    {
                        // A host that cannot be reached also clears the initialized flag, so
                        // IsInitialized reports false.
                        _initialized = false;
                        return false;
                    }
                }
                finally { _gate.Release(); }
            }
        }

        /// <summary>
        /// 启动宿主：客户端目录下的 TalraNix.AiScale.Host.exe --sdk-dir &lt;插件目录&gt;。
        /// hideWindow=true 时不显示控制台窗口。调用方随后轮询 IsRunning。
        /// </summary>
        public bool StartPlugin(bool hideWindow, out string error)
        {
            error = null;
            try
            {
                var p = _hostProcess;
                // A live process started earlier is reused without launching a second one. A host
                // started elsewhere is not detected here, which is why InitAIAsync checks
                // IsRunning first.
                if (p != null && !p.HasExited) return true;

                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                var hostExe = Path.Combine(baseDir, HOST_EXE);
                if (!File.Exists(hostExe))
                {
                    error = "未找到 AI 服务程序：" + hostExe;
                    return false;
                }
                // The quotes around the directory keep paths with spaces as one argument.
                var sdkDir = Path.GetDirectoryName(_sfPluginExePath);
                // UseShellExecute must be false for CreateNoWindow to take effect.
                var psi = new ProcessStartInfo
                {
                    FileName = hostExe,
                    Arguments = "--sdk-dir \"" + sdkDir + "\"",
                    WorkingDirectory = baseDir,
                    UseShellExecute = false,
                    CreateNoWindow = hideWindow
                };
                // Returns as soon as the process starts; the host's pipe may not exist yet, which
                // Send's 10-second connect timeout allows for.
                _hostProcess = Process.Start(psi);
                if (_hostProcess == null)
                {
                    error = "AI 服务进程未能启动";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>停止宿主：发 stop，宿主未退出则结束其进程</summary>
        public bool StopPlugin(out string error)
        {
            error = null;
            // Cleared first, so IsInitialized is false even if stopping fails.
            _initialized = false;
            bool stopped = false;
            try
            {
                // IsRunning may open a probe connection, which the stop command then uses.
                if (IsRunning)
                {
                    try
                    {
                        var resp = Send(new JObject { ["cmd"] = "stop" });
                        // Counts as stopped only when the host answers bye; Send then closes the
                        // connection.
                        stopped = resp.Value<bool?>("bye") == true;
                    }
                    catch (Exception ex) { error = ex.Message; }
                }
                else
                {
                    // A host that cannot be reached counts as already stopped.
                    stopped = true;
                }

                var p = _hostProcess;
                if (p != null)
                {
                    // Gives the host 5 seconds to exit after stop, then kills it and waits up to 3
                    // more seconds.
                    if (!p.WaitForExit(5000))
                    {
                        p.Kill();
                        p.WaitForExit(3000);
                    }
                    p.Dispose();
                    _hostProcess = null;
                    // Once the process this service started has been handled it counts as stopped
                    // whatever the reply was, and the next line clears any error from the stop
                    // command.
                    stopped = true;
                }
                if (stopped) error = null;
                return stopped;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// 初始化引擎：宿主未运行则先启动，再查 status；SDK 已加载且已激活才算成功。结束后触发 OnInitialized。
        /// </summary>
        public Task<bool> InitAIAsync()
        {
            // Runs on the thread pool because IsRunning, StartPlugin and Send all block.
            return Task.Run(() =>
            {
                bool ok = false;
                string msg;
                try
                {
                    string error = null;
                    // Starts the host only when nothing answers. If it had to be started, the
                    // first Send waits up to 10 seconds for the pipe to appear.
                    if (!IsRunning && !StartPlugin(true, out error))
                    {
                        msg = "AI 服务启动失败：" + error;
                    }
                    else
                    {
                        // Checks run in order ok, loaded, activated, and the first failure sets
                        // the message. For example, loaded true with activated false reports the
                        // not-activated text.
                        var st = Send(new JObject { ["cmd"] = "status" });
                        if (st.Value<bool?>("ok") != true)
                            msg = st.Value<string>("error") ?? "AI 服务无响应";
                        else if (st.Value<bool?>("loaded") != true)
                            msg = st.Value<string>("error") ?? "AI 引擎未加载";
                        else if (st.Value<bool?>("activated") != true)
                            msg = "AI 引擎未激活";
                        else
                        {
                            ok = true;
                            msg = "AI 引擎已就绪";
                        }
                    }
                }
                catch (Exception ex)
                {
                    msg = ex.Message;
                }
                // Set in every path, including exceptions. OnInitialized is raised on a
                // thread-pool thread, so UI handlers must marshal to the dispatcher.
                _initialized = ok;
                OnInitialized?.Invoke(ok, msg);
                return ok;
            });
        }

        /// <summary>查询激活状态（status.activated）；连不上宿主时抛出异常</summary>
        public Task<bool> CheckActiveAsync()
        {
            return Task.Run(() =>
            {
                // EnsureOk turns a reply without ok = true into an InvalidOperationException,
                // which faults the returned task.
                var st = EnsureOk(Send(new JObject { ["cmd"] = "status" }));
                return st.Value<bool?>("activated") == true;
            });
        }

        /// <summary>提交激活码（activate），返回是否已激活和 SDK 的提示</summary>
        public Task<(bool Activated, string Message)> ActivateAsync(string code)
        {
            return Task.Run(() =>
            {
                var resp = EnsureOk(Send(new JObject { ["cmd"] = "activate", ["code"] = code ?? "" }));
                // A missing activated gives false, and a missing message gives "".
                return (resp.Value<bool?>("activated") == true, resp.Value<string>("message") ?? "");
            });
        }

        /// <summary>
        /// 拍一张当前画面并识别（recognize，不带 image 由宿主取图）。topN &gt; 0 时只留前 topN 个候选。
        /// </summary>
        public Task<SFRecognizeResult> RecognizeAsync(int topN)
        {
            return Task.Run(() =>
            {
                var resp = EnsureOk(Send(new JObject { ["cmd"] = "recognize" }));
                var json = resp.Value<string>("result");
                // The result is a JSON string inside the reply and is deserialized a second time.
                // Null, empty or JSON null yields an empty result.
                var result = string.IsNullOrEmpty(json)
                    ? new SFRecognizeResult()
                    : JsonConvert.DeserializeObject<SFRecognizeResult>(json) ?? new SFRecognizeResult();
                // Guards against "items": null in the SDK JSON, so callers can always iterate.
                if (result.Items == null) result.Items = new List<SFRecognizeItem>();
                // Keeps the host's order: topN 3 with 5 items keeps the first three, and topN 0 or
                // less keeps all.
                if (topN > 0 && result.Items.Count > topN)
                    result.Items = result.Items.Take(topN).ToList();
                return result;
            });
        }

        /// <summary>
        /// 确认识别结果 / 学习提交。宿主没有确认命令，无法提交给 SDK，所以总是返回 false。
        /// </summary>
        public Task<bool> ConfirmAsync(string code, string name)
        {
            return Task.FromResult(false);
        }

        /// <summary>取一帧画面（cap），返回 JPEG 的 base64；取图失败返回空串</summary>
        public Task<string> GetPictureAsync()
        {
            return Task.Run(() =>
            {
                var resp = Send(new JObject { ["cmd"] = "cap" });
                // EnsureOk is not used here, so a failed reply or any rc other than 1 returns ""
                // instead of throwing. Pipe errors from Send still throw.
                if (resp.Value<bool?>("ok") != true || resp.Value<int?>("rc") != 1) return "";
                var path = resp.Value<string>("path");
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return "";
                // Reads the file the host wrote at the returned path and encodes its bytes
                // unchanged.
                return Convert.ToBase64String(File.ReadAllBytes(path));
            });
        }

        /// <summary>
        /// 同步商品库（编码 → 名称）。宿主没有同步命令，商品无法下发给 SDK，这里不做任何事。
        /// </summary>
        public Task SyncProductsAsync(Dictionary<string, string> codeToName)
        {
            return Task.CompletedTask;
        }

        // ---------------------------- 管道 ----------------------------

        private static JObject EnsureOk(JObject resp)
        {
            // A reply without an ok field counts as a failure too.
            if (resp.Value<bool?>("ok") != true)
                throw new InvalidOperationException(resp.Value<string>("error") ?? "AI 服务返回失败");
            return resp;
        }

        /// <summary>发一条命令、读一行回复；连接断了就重连重发一次</summary>
        private JObject Send(JObject request)
        {
            // Written on one line because the host reads one line per command; JSON escapes any
            // newlines inside string values.
            var line = request.ToString(Formatting.None);
            // Only one command uses the single pipe at a time. The reply is read before the gate
            // is released, so replies cannot be mixed up between callers.
            _gate.Wait();
            try
            {
                // Runs at most twice. An IOException or ObjectDisposedException on the first
                // attempt closes the connection and resends on a fresh one. Any failure on the
                // second attempt is rethrown. A command whose write succeeded before the failure
                // is therefore sent twice.
                for (int attempt = 0; ; attempt++)
                {
                    try
                    {
                        if (_pipe == null || !_pipe.IsConnected)
                        {
                            CloseConnection();
                            Connect(CONNECT_TIMEOUT_MS);
                        }
                        _writer.WriteLine(line);
                        var respLine = _reader.ReadLine();
                        // Null means the host closed the pipe. Throwing IOException lets the first
                        // attempt qualify for the retry.
                        if (respLine == null) throw new IOException("AI 服务连接已断开");
                        var resp = JObject.Parse(respLine);
                        // 宿主回 bye 后关闭连接
                        if (resp.Value<bool?>("bye") == true) CloseConnection();
                        return resp;
                    }
                    catch (Exception ex) when (attempt == 0 && (ex is IOException || ex is ObjectDisposedException))
                    {
                        // Swallowed so the loop goes round again; with _pipe now null, the next
                        // attempt reconnects.
                        CloseConnection();
                    }
                    catch
                    {
                        // Other errors, such as a connect timeout or a reply that is not JSON,
                        // close the connection and reach the caller without a retry.
                        CloseConnection();
                        throw;
                    }
                }
            }
            finally { _gate.Release(); }
        }

        private void Connect(int timeoutMs)
        {
            // The pipe is on the local machine (".") and uses synchronous I/O, since all callers
            // block on it anyway.
            var pipe = new NamedPipeClientStream(".", PIPE_NAME, PipeDirection.InOut, PipeOptions.None);
            try
            {
                pipe.Connect(timeoutMs);
            }
            catch
            {
                // Disposed on failure so repeated failed attempts leave no open handles; the
                // fields stay null.
                pipe.Dispose();
                throw;
            }
            _pipe = pipe;
            _reader = new StreamReader(pipe, new UTF8Encoding(false));
            // UTF-8 without BOM keeps the first line free of a BOM. AutoFlush sends each line at
            // once, and "\n" replaces the default "\r\n" line ending.
            _writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        }

        private void CloseConnection()
        {
            // Each dispose is guarded separately so one failure does not stop the others. The
            // fields are then nulled so the next Send reconnects.
            try { _writer?.Dispose(); } catch { }
            try { _reader?.Dispose(); } catch { }
            try { _pipe?.Dispose(); } catch { }
            _writer = null;
            _reader = null;
            _pipe = null;
        }
    }

    /// <summary>AI 识别结果（SDK 的 JSON：requestId + items）</summary>
    public class SFRecognizeResult
    {
        public string RequestId { get; set; }
        /// <summary>
        /// Defaults to an empty list, and RecognizeAsync also replaces a null list after
        /// deserializing.
        /// </summary>
        public List<SFRecognizeItem> Items { get; set; } = new List<SFRecognizeItem>();
    }

    /// <summary>AI 识别候选商品</summary>
    public class SFRecognizeItem
    {
        /// <summary>商品编码（条码，无条码时为商品ID）</summary>
        public string Code { get; set; }
        public string Name { get; set; }
        public double Price { get; set; }
        /// <summary>置信度 0..1</summary>
        public double Confidence { get; set; }
    }
}
