/*
 * Hosts a native scale-recognition SDK in a 64-bit process and serves it to clients over a named
 * pipe, one JSON request per line. Main loads the Qt core library and the SDK, constructs a Qt
 * application object and initializes the SDK. It then runs a loop on the main thread that pumps Qt
 * events and drains a request queue. A background pipe thread reads lines, queues each one as a
 * Request and blocks until the main thread signals it, so all SDK calls happen on the main thread.
 * Responses are JSON strings built by hand, and GetStr reads request fields without a full parser.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace TalraNix.AiScale.Host
{
    /// <summary>
    /// 64 位称重 SDK 宿主。
    /// 导出入口通过 GetProcAddress 绑定。
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Clients connect by this name; the server allows one pipe instance, so only one client is
        /// served at a time.
        /// </summary>
        private const string PIPE_NAME = "TalraNix.AiScale.Host.v1";
        /// <summary>
        /// The Global\ prefix makes the mutex visible across sessions, so a second host anywhere on
        /// the machine exits at startup.
        /// </summary>
        private const string MUTEX_NAME = @"Global\TalraNix.AiScale.Host.Single";
        /// <summary>
        /// Converted to ANSI and passed as the first argument of the SDK init call; init must
        /// return 1 for the SDK to count as loaded.
        /// </summary>
        private const string APP_AUTH = "YOUR_APP_AUTH_BASE64";

        private static string _sdkDir;
        private static string _logPath;
        private static string _loadError;
        private static bool _loaded;
        /// <summary>
        /// Read by both the main loop and the pipe thread; volatile so a "stop" handled on the main
        /// thread is seen by the pipe thread's loop checks.
        /// </summary>
        private static volatile bool _running = true;
        /// <summary>
        /// Holds the last non-empty device string reported by recognize_file; it persists across
        /// requests and is echoed by status and recognize.
        /// </summary>
        private static string _device = "";
        private static string _lastActivateMessage = "";

        private static IntPtr _qt, _sdk;
        private static CtorFn _ctor;
        private static ProcessEventsFn _processEvents;
        private static InitFn _init;
        private static IsActivedFn _isActived;
        private static ActivateFn _activate;
        private static GetOnePicFn _getOnePic;
        private static RecognizeFileFn _recognizeFile;
        private static ReleaseFn _release;

        /// <summary>
        /// Represents one pipe line in flight: the pipe thread fills Json and waits on Done, and
        /// the main thread sets Response before setting Done.
        /// </summary>
        private sealed class Request
        {
            public string Json;
            public string Response;
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim(false);
        }

        /// <summary>
        /// Carries requests from the pipe thread to the main thread, which is the only thread that
        /// calls into the SDK.
        /// </summary>
        private static readonly BlockingCollection<Request> Queue = new BlockingCollection<Request>();

        // ---------------------------- kernel32 ----------------------------
        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibraryExW(string lpLibFileName, IntPtr hFile, uint dwFlags);
        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern bool SetDllDirectoryW(string lpPathName);
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern bool SetCurrentDirectoryW(string lpPathName);

        private static int Main(string[] args)
        {
            _sdkDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SFScalePlugin");
            // The loop stops at Length-1 so args[i+1] always exists; if --sdk-dir appears twice,
            // the last one wins, e.g. "--sdk-dir A --sdk-dir B" gives B.
            for (var i = 0; i < args.Length - 1; i++)
            {
                if (string.Equals(args[i], "--sdk-dir", StringComparison.OrdinalIgnoreCase))
                    _sdkDir = args[i + 1];
            }
            _logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "ai-scale-host.log");
            Log("host start sdkDir=" + _sdkDir);

            bool createdNew;
            // The mutex is requested as initially owned; createdNew is false when another process
            // already holds the name, and then the host prints a marker and exits with 0.
            using (new Mutex(true, MUTEX_NAME, out createdNew))
            {
                if (!createdNew)
                {
                    Console.WriteLine("HOST_ALREADY_RUNNING");
                    return 0;
                }

                // A load failure does not stop the host: the pipe still starts so clients can
                // query status and read the error, while SDK commands answer with that error.
                if (!LoadSdk())
                    Log("load failed: " + _loadError);

                StartPipeServer();
                // One line on stdout tells a launching process whether the host is usable.
                Console.WriteLine(_loadError == null ? "HOST_READY" : "HOST_LOAD_ERROR " + _loadError);

                var sw = System.Diagnostics.Stopwatch.StartNew();
                // Event pumping and request handling share the main thread: Qt events are
                // processed with flags 0, then every queued request is handled, then the thread
                // sleeps 5 ms.
                while (_running)
                {
                    try
                    {
                        // _processEvents is only set once the Qt entry points were found, so it
                        // stays null when loading failed before that point.
                        if (_processEvents != null) _processEvents(0);
                    }
                    catch { }

                    Request req;
                    // The take does not block; an exception from Handle becomes an error response,
                    // so the waiting pipe thread always has Done set.
                    while (Queue.TryTake(out req, 0))
                    {
                        try { req.Response = Handle(req.Json); }
                        catch (Exception ex) { req.Response = Err(ex.Message); }
                        req.Done.Set();
                        // After "stop" the drain loop exits immediately, and requests still queued
                        // get no response.
                        if (!_running) break;
                    }
                    Thread.Sleep(5);
                }

                // release is an optional SDK export, so it is only called when it was bound.
                try { if (_release != null) _release(); } catch { }
                Log("host exit");
            }
            return 0;
        }

        /// <summary>
        /// Loading runs in a fixed order: both DLLs, then the Qt application object, then the SDK's
        /// init. Each failure records _loadError and returns false, leaving _loaded false.
        /// </summary>
        private static bool LoadSdk()
        {
            try
            {
                if (!Directory.Exists(_sdkDir))
                {
                    _loadError = "未找到 SFScalePlugin 目录: " + _sdkDir;
                    return false;
                }

                // Pointing the DLL search directory and the current directory at the SDK folder
                // lets the SDK resolve its dependent DLLs and relative files from there.
                SetDllDirectoryW(_sdkDir);
                SetCurrentDirectoryW(_sdkDir);

                // Flag 0x8 (LOAD_WITH_ALTERED_SEARCH_PATH) makes Windows search the loaded DLL's
                // own folder for its dependencies; Qt5Core is loaded first so the SDK binds to
                // this copy.
                _qt = LoadLibraryExW(Path.Combine(_sdkDir, "Qt5Core.dll"), IntPtr.Zero, 0x00000008);
                if (_qt == IntPtr.Zero)
                {
                    _loadError = "Qt5Core.dll 加载失败 err=" + Marshal.GetLastWin32Error();
                    return false;
                }

                _sdk = LoadLibraryExW(Path.Combine(_sdkDir, "SFScaleSDK.dll"), IntPtr.Zero, 0x00000008);
                if (_sdk == IntPtr.Zero)
                {
                    _loadError = "SFScaleSDK.dll 加载失败 err=" + Marshal.GetLastWin32Error();
                    return false;
                }

                // Both Qt entry points are looked up by their exported C++ symbol names, so these
                // strings must match the Qt build exactly.
                var ctor = GetProcAddress(_qt, "??0QCoreApplication@@QEAA@AEAHPEAPEADH@Z");
                var pe = GetProcAddress(_qt, "?processEvents@QCoreApplication@@SAXV?$QFlags@W4ProcessEventsFlag@QEventLoop@@@@@Z");
                if (ctor == IntPtr.Zero || pe == IntPtr.Zero)
                {
                    _loadError = "Qt QCoreApplication 入口缺失";
                    return false;
                }
                _processEvents = (ProcessEventsFn)Marshal.GetDelegateForFunctionPointer(pe, typeof(ProcessEventsFn));

                // argc / argv / flags
                var argv0 = Marshal.AllocHGlobal(16);
                // argv is a two-slot pointer array: offset 0 points to an ANSI program name and
                // offset 8 holds the null terminator, matching 8-byte pointers in a 64-bit
                // process.
                Marshal.WriteIntPtr(argv0, 0, Marshal.StringToHGlobalAnsi("welvilio-ai-scale"));
                Marshal.WriteIntPtr(argv0, 8, IntPtr.Zero);
                // argc is passed by pointer and set to 1, matching the single name in argv.
                var pArgv = Marshal.AllocHGlobal(4);
                Marshal.WriteInt32(pArgv, 1);
                // Raw memory for the application object, which the constructor initializes in
                // place; it is never freed, so the object lives for the whole process.
                var self = Marshal.AllocHGlobal(256);
                _ctor = (CtorFn)Marshal.GetDelegateForFunctionPointer(ctor, typeof(CtorFn));
                // The constructor receives self as its this pointer, then argc, argv and a flags
                // value of 0.
                _ctor(self, pArgv, argv0, 0);
                Log("QCoreApplication created");

                var pInit = GetProcAddress(_sdk, "init");
                var pIsActived = GetProcAddress(_sdk, "isActived");
                var pActivate = GetProcAddress(_sdk, "activate");
                var pGetOne = GetProcAddress(_sdk, "getOnePic");
                var pRecog = GetProcAddress(_sdk, "recognize_file");
                var pRelease = GetProcAddress(_sdk, "release");
                // release is left out of this check because it is optional; the other five exports
                // are required.
                if (pInit == IntPtr.Zero || pIsActived == IntPtr.Zero || pActivate == IntPtr.Zero
                    || pGetOne == IntPtr.Zero || pRecog == IntPtr.Zero)
                {
                    _loadError = "SFScaleSDK 导出入口缺失";
                    return false;
                }
                _init = (InitFn)Marshal.GetDelegateForFunctionPointer(pInit, typeof(InitFn));
                _isActived = (IsActivedFn)Marshal.GetDelegateForFunctionPointer(pIsActived, typeof(IsActivedFn));
                _activate = (ActivateFn)Marshal.GetDelegateForFunctionPointer(pActivate, typeof(ActivateFn));
                _getOnePic = (GetOnePicFn)Marshal.GetDelegateForFunctionPointer(pGetOne, typeof(GetOnePicFn));
                _recognizeFile = (RecognizeFileFn)Marshal.GetDelegateForFunctionPointer(pRecog, typeof(RecognizeFileFn));
                if (pRelease != IntPtr.Zero)
                    _release = (ReleaseFn)Marshal.GetDelegateForFunctionPointer(pRelease, typeof(ReleaseFn));

                // The second argument is 0, and an rc of 1 is the only value treated as success.
                int rc = _init(ToAnsiPtr(APP_AUTH), (byte)0);
                Log("sdk init rc=" + rc);
                if (rc != 1)
                {
                    _loadError = "SDK init 失败 rc=" + rc;
                    return false;
                }
                _loaded = true;
                return true;
            }
            catch (Exception ex)
            {
                _loadError = "SDK 加载异常: " + ex.Message;
                return false;
            }
        }

        // ---------------------------- IPC ----------------------------
        private static string Handle(string json)
        {
            // A missing or non-string cmd becomes "", which falls through to the default error
            // branch.
            string cmd = GetStr(json, "cmd") ?? "";
            switch (cmd)
            {
                case "ping":
                    var assemblyName = typeof(Program).Assembly.GetName();
                    // The version comes from this assembly's metadata.
                    return Ok(@"""version"":""" + Esc(assemblyName.Version.ToString()) + @"""");
                case "status":
                    return HandleStatus();
                case "recognize":
                    return HandleRecognize(json);
                case "cap":
                    return HandleCap(json);
                case "activate":
                    return HandleActivate(json);
                case "stop":
                    // This only clears the flag; the main loop then exits, and the pipe thread
                    // sees "bye" in the reply and closes the connection.
                    _running = false;
                    return @"{""ok"":true,""bye"":true}";
                default:
                    return Err("未知命令: " + cmd);
            }
        }

        /// <summary>
        /// Works even when loading failed: activated stays false unless the SDK is loaded and
        /// isActived returns non-zero, and an error field is added only when a load error was
        /// recorded.
        /// </summary>
        private static string HandleStatus()
        {
            bool activated = false;
            if (_loaded)
            {
                try { activated = _isActived() != 0; }
                catch { }
            }
            string extra =
                "\"loaded\":" + (_loaded ? "true" : "false") + "," +
                "\"activated\":" + (activated ? "true" : "false") + "," +
                "\"device\":\"" + Esc(_device) + "\"," +
                "\"lastActivate\":\"" + Esc(_lastActivateMessage) + "\"";
            if (!string.IsNullOrEmpty(_loadError))
                extra += ",\"error\":\"" + Esc(_loadError) + "\"";
            return Ok(extra);
        }

        private static string HandleRecognize(string json)
        {
            // Falls back to a fixed message when no load error text exists.
            if (!_loaded) return Err(_loadError ?? "SDK 未加载");
            string imagePath = GetStr(json, "image");
            Log("recognize request image=" + imagePath);

            int rc = 1;
            // With no image path, a frame is captured to a fixed temp file and then recognized; a
            // capture rc other than 1 ends the request with an error before recognition.
            if (string.IsNullOrEmpty(imagePath))
            {
                imagePath = Path.Combine(Path.GetTempPath(), "welvilio_ai_scale_cap.jpg");
                rc = _getOnePic(ToAnsiPtr(imagePath));
                Log("getOnePic rc=" + rc + " path=" + imagePath);
                if (rc != 1) return Err("取图失败 rc=" + rc);
            }

            string result;
            // The recognize rc is passed to the client unchanged inside an ok response, so a
            // failed recognition still reports ok:true along with its rc.
            int callRc = RecognizeFile(imagePath, out result);
            string extra = "\"rc\":" + callRc + ",\"device\":\"" + Esc(_device) + "\",\"result\":\"" + Esc(result) + "\"";
            return Ok(extra);
        }

        /// <summary>
        /// Unlike recognize, this reports the capture rc without checking it, so a failed capture
        /// still yields ok:true.
        /// </summary>
        private static string HandleCap(string json)
        {
            if (!_loaded) return Err(_loadError ?? "SDK 未加载");
            string path = GetStr(json, "path");
            if (string.IsNullOrEmpty(path))
                path = Path.Combine(Path.GetTempPath(), "welvilio_ai_scale_cap.jpg");
            int rc = _getOnePic(ToAnsiPtr(path));
            return Ok("\"rc\":" + rc + ",\"path\":\"" + Esc(path) + "\"");
        }

        private static string HandleActivate(string json)
        {
            if (!_loaded) return Err(_loadError ?? "SDK 未加载");
            string code = GetStr(json, "code") ?? "";
            var codePtr = ToAnsiPtr(code);
            // The 8 KB output buffer is zeroed first, so the message read back is terminated even
            // if the SDK writes nothing into it.
            var outPtr = Marshal.AllocHGlobal(8192);
            try
            {
                Zero(outPtr, 8192);
                int rc = _activate(codePtr, outPtr);
                // The activation message is decoded as GBK and stored so that status can report it
                // later.
                string msg = ReadGbk(outPtr, 8192);
                _lastActivateMessage = msg;
                bool activated = false;
                // The activation state is read back from the SDK after the call instead of being
                // inferred from rc.
                try { activated = _isActived() != 0; } catch { }
                Log("activate rc=" + rc + " msg=" + msg + " activated=" + activated);
                return Ok("\"rc\":" + rc + ",\"message\":\"" + Esc(msg) + "\",\"activated\":" + (activated ? "true" : "false"));
            }
            finally
            {
                Marshal.FreeHGlobal(codePtr);
                Marshal.FreeHGlobal(outPtr);
            }
        }

        /// <summary>
        /// Zeroes three 64 KB buffers and passes them to recognize_file with the ANSI path; the
        /// result and device strings are read back as UTF-8 up to their first zero byte, and all
        /// four allocations are freed in finally.
        /// </summary>
        private static int RecognizeFile(string path, out string result)
        {
            var pathPtr = ToAnsiPtr(path);
            var outPtr = Marshal.AllocHGlobal(65536);
            var devPtr = Marshal.AllocHGlobal(65536);
            var extraPtr = Marshal.AllocHGlobal(65536);
            try
            {
                Zero(outPtr, 65536);
                Zero(devPtr, 65536);
                Zero(extraPtr, 65536);
                Log("recognize_file call path=" + path);
                int rc = _recognizeFile(pathPtr, outPtr, devPtr, extraPtr);
                Log("recognize_file rc=" + rc);
                string dev = ReadUtf8(devPtr, 65536);
                // An empty device string keeps the previous value.
                if (dev.Length > 0) _device = dev;
                result = ReadUtf8(outPtr, 65536);
                Log("recognize done device=" + _device + " resultLen=" + result.Length);
                return rc;
            }
            finally
            {
                Marshal.FreeHGlobal(pathPtr);
                Marshal.FreeHGlobal(outPtr);
                Marshal.FreeHGlobal(devPtr);
                Marshal.FreeHGlobal(extraPtr);
            }
        }

        /// <summary>
        /// Runs on a background thread, so it does not keep the process alive after Main returns.
        /// Each pass creates a one-instance pipe, serves one client until it disconnects or sends
        /// stop, then disposes the pipe and listens again.
        /// </summary>
        private static void StartPipeServer()
        {
            var t = new Thread(delegate()
            {
                while (_running)
                {
                    try
                    {
                        using (var server = new NamedPipeServerStream(
                            PIPE_NAME, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.None))
                        {
                            server.WaitForConnection();
                            // UTF8Encoding(false) writes no byte-order mark, so every response
                            // line starts with '{'.
                            using (var reader = new StreamReader(server, new UTF8Encoding(false)))
                            using (var writer = new StreamWriter(server, new UTF8Encoding(false)) { AutoFlush = true })
                            {
                                string line;
                                // Requests and responses are one line each; blank lines are
                                // skipped without a response.
                                while (_running && (line = reader.ReadLine()) != null)
                                {
                                    if (line.Trim().Length == 0) continue;
                                    var req = new Request { Json = line };
                                    Queue.Add(req);
                                    // Waits up to 180000 ms (3 minutes). On timeout the client
                                    // gets an error line and the request stays queued, so its
                                    // eventual result is not sent to the client.
                                    if (!req.Done.Wait(180000))
                                    {
                                        writer.WriteLine(Err("命令超时"));
                                        continue;
                                    }
                                    writer.WriteLine(req.Response ?? Err("无响应"));
                                    // Ends the session after the stop reply so the outer loop can
                                    // observe _running as false.
                                    if (req.Response != null && req.Response.Contains("\"bye\":true"))
                                        break;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions raised after stop end the thread; other pipe errors are
                        // logged and retried after 300 ms.
                        if (!_running) break;
                        Log("pipe error: " + ex.Message);
                        Thread.Sleep(300);
                    }
                }
            })
            { IsBackground = true };
            t.Start();
        }

        // ---------------------------- helpers ----------------------------
        private static IntPtr ToAnsiPtr(string s) { return Marshal.StringToHGlobalAnsi(s ?? ""); }

        /// <summary>
        /// Writes zeros byte by byte, so a buffer the SDK leaves untouched reads back as an empty
        /// string.
        /// </summary>
        private static void Zero(IntPtr p, int len)
        {
            for (int i = 0; i < len; i++) Marshal.WriteByte(p, i, 0);
        }

        /// <summary>
        /// Scans for the first zero byte within max; if none is found, all max bytes are decoded.
        /// </summary>
        private static string ReadUtf8(IntPtr p, int max)
        {
            int n = 0;
            while (n < max && Marshal.ReadByte(p, n) != 0) n++;
            if (n == 0) return "";
            var buf = new byte[n];
            Marshal.Copy(p, buf, 0, n);
            return Encoding.UTF8.GetString(buf);
        }

        private static string ReadGbk(IntPtr p, int max)
        {
            int n = 0;
            while (n < max && Marshal.ReadByte(p, n) != 0) n++;
            if (n == 0) return "";
            var buf = new byte[n];
            Marshal.Copy(p, buf, 0, n);
            // Code page 936 is GBK; if that encoding cannot be obtained, the same bytes are
            // decoded as UTF-8.
            try { return Encoding.GetEncoding(936).GetString(buf); }
            catch { return Encoding.UTF8.GetString(buf); }
        }

        /// <summary>
        /// extra must be comma-separated "key":value pairs without braces, e.g. "\"rc\":1" gives
        /// {"ok":true,"rc":1}.
        /// </summary>
        private static string Ok(string extra)
        {
            return string.IsNullOrEmpty(extra)
                ? @"{""ok"":true}"
                : "{\"ok\":true," + extra + "}";
        }

        private static string Err(string msg) { return "{\"ok\":false,\"error\":\"" + Esc(msg ?? "") + "\"}"; }

        private static string Esc(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length + 16);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 32) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Finds the first occurrence of the quoted key anywhere in the text and takes the value
        /// after the next colon. It returns a string's unescaped content or a run of digits, '-'
        /// and '.'; anything else gives null.
        /// </summary>
        private static string GetStr(string json, string key)
        {
            if (string.IsNullOrEmpty(json)) return null;
            int pos = json.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (pos < 0) return null;
            // Starting the search at pos+key.Length+2 skips past the quoted key itself.
            pos = json.IndexOf(':', pos + key.Length + 2);
            if (pos < 0) return null;
            pos++;
            while (pos < json.Length && char.IsWhiteSpace(json[pos])) pos++;
            if (pos >= json.Length) return null;
            if (json[pos] == '"')
            {
                var sb = new StringBuilder();
                for (int i = pos + 1; i < json.Length; i++)
                {
                    char c = json[i];
                    if (c == '\\' && i + 1 < json.Length)
                    {
                        i++;
                        char n = json[i];
                        switch (n)
                        {
                            case 'n': sb.Append('\n'); break;
                            case 'r': sb.Append('\r'); break;
                            case 't': sb.Append('\t'); break;
                            case 'u': sb.Append('?'); break;
                            default: sb.Append(n); break;
                        }
                        continue;
                    }
                    // An unterminated string returns everything up to the end of the text.
                    if (c == '"') break;
                    sb.Append(c);
                }
                return sb.ToString();
            }
            // Numbers come back as text, e.g. "\"rc\": -1.5}" yields "-1.5"; true, false and null
            // yield null.
            int start = pos;
            while (pos < json.Length && (char.IsDigit(json[pos]) || json[pos] == '-' || json[pos] == '.')) pos++;
            if (pos <= start) return null;
            return json.Substring(start, pos - start);
        }

        /// <summary>
        /// Logging swallows every exception; once the file exceeds 512 KB it is emptied before the
        /// new line is appended.
        /// </summary>
        private static void Log(string msg)
        {
            try
            {
                var dir = Path.GetDirectoryName(_logPath);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                var fi = new FileInfo(_logPath);
                if (fi.Exists && fi.Length > 512 * 1024)
                    File.WriteAllText(_logPath, "", Encoding.UTF8);
                File.AppendAllText(_logPath,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + msg + "\r\n", Encoding.UTF8);
            }
            catch { }
        }

        // -------- delegates ----------
        private delegate void CtorFn(IntPtr self, IntPtr argc, IntPtr argv, int flags);
        /// <summary>
        /// These delegates mirror the native signatures; IsActivedFn returns one byte, which
        /// callers treat as true when it is non-zero.
        /// </summary>
        private delegate void ProcessEventsFn(int flags);
        private delegate int InitFn(IntPtr auth, byte flag);
        private delegate byte IsActivedFn();
        private delegate int ActivateFn(IntPtr code, IntPtr outBuf);
        private delegate int GetOnePicFn(IntPtr path);
        /// <summary>
        /// Takes the path plus three caller-owned output buffers, which callers size at 64 KB each.
        /// </summary>
        private delegate int RecognizeFileFn(IntPtr path, IntPtr outJson, IntPtr outDevice, IntPtr extra);
        private delegate void ReleaseFn();
    }
}
