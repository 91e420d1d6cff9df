/*
 * Tests the client's start-up helpers without WPF: the install-mode file, the connection-config
 * loader, saved logins, and ApiHelper's request signing, error messages and 401 handling. Private
 * static members are reached through reflection. Each test that changes process-wide static state
 * (XDG_CONFIG_HOME, CurrentSession, the SessionExpired event) saves it first and restores it in a
 * finally block. HTTP tests send full URLs to a short-lived HttpListener from StartServer, whose
 * handler records each request or shapes the reply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using TalraNix.Client;
using TalraNix.Client.WPF.Services;
using Xunit;

namespace TalraNix.Tests
{
    // 客户端启动路径：连接设置、记住登录、接口请求（签名 / 错误信息 / 会话失效）。只用不依赖 WPF 的类。
    // 请求一律带完整地址（127.0.0.1 上的测试服务端），不改全局的 ConnectionConfig.ServerUrl。
    public class ClientStartTests
    {
        // 设置文件放在 %APPDATA%\talranix（Mono 下是 XDG_CONFIG_HOME），测试期间指向临时目录
        private static void WithTempAppData(Action<string> body)
        {
            // A fresh GUID-named folder for each call keeps repeated runs from reading each
            // other's settings files.
            var dir = Path.Combine(Path.GetTempPath(), "tnx-start-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // The path passed to body is built after the variable is switched, so it points inside
            // dir. The talranix folder itself is not created here.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
            try { body(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "talranix")); }
            finally
            {
                // Putting back the old value, which is null if it was unset, matters because the
                // variable is process-wide. Delete errors are swallowed so that cleanup cannot
                // hide the test's own result.
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", old);
                try { Directory.Delete(dir, true); } catch { }
            }
        }

        // 安装模式：程序旁 install_mode.txt 决定收银端 / 管理端，其余（含无文件）为完整版
        [Fact]
        public void ClientInstallMode_ReadsFileBesideExe()
        {
            // Runs ClientInstallMode's static initialisation before install_mode.txt is written.
            // The private Read is then invoked directly for each file content.
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(ClientInstallMode).TypeHandle);
            var read = typeof(ClientInstallMode).GetMethod("Read", BindingFlags.NonPublic | BindingFlags.Static);
            // The file goes in the running test's base directory, which is where Read looks beside
            // the executable.
            var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "install_mode.txt");
            try
            {
                // The leading space, trailing CRLF and capital letter show that Read trims the
                // text and ignores case: " Cashier\r\n" gives Cashier and "admin" gives Admin.
                File.WriteAllText(file, " Cashier\r\n");
                Assert.Equal(ClientInstallMode.Cashier, read.Invoke(null, null));
                File.WriteAllText(file, "admin");
                Assert.Equal(ClientInstallMode.Admin, read.Invoke(null, null));
                // An unrecognised word falls back to Full instead of failing.
                File.WriteAllText(file, "pos");
                Assert.Equal(ClientInstallMode.Full, read.Invoke(null, null));
            }
            finally { File.Delete(file); }
            // Once the finally block has deleted the file, a missing file also yields Full.
            Assert.Equal(ClientInstallMode.Full, read.Invoke(null, null));
        }

        // 连接设置：旧版 Host/Port 写法迁移成 ServerUrl 并写回；中转地址每次读取都回到官方地址
        [Fact]
        public void ConnectionConfig_Load_MigratesHostPort_AndResetsRelay()
        {
            WithTempAppData(cfgDir =>
            {
                // The redirected config folder does not exist yet, so it is created before the
                // legacy file is written.
                Directory.CreateDirectory(cfgDir);
                var path = Path.Combine(cfgDir, "client-config.json");
                // An empty ServerUrl next to Host and Port is the legacy layout. The relay values
                // are not the official ones, so the reset can be seen, and AutoTheme false checks
                // that other settings survive the migration.
                File.WriteAllText(path, "{\"ServerUrl\":\"\",\"Host\":\"127.0.0.1\",\"Port\":9701,\"RelayHost\":\"other.example\",\"RelayPort\":1,\"AutoTheme\":false}");

                var load = typeof(ConnectionConfig).GetMethod("Load", BindingFlags.NonPublic | BindingFlags.Static);
                var cfg = (ConnectionConfig)load.Invoke(null, null);

                Assert.Equal("http://127.0.0.1:9701", cfg.ServerUrl);
                Assert.Equal(ConnectionConfig.OfficialRelayHost, cfg.RelayHost);
                Assert.Equal(ConnectionConfig.OfficialRelayPort, cfg.RelayPort);
                Assert.False(cfg.AutoTheme);
                // Reading the raw file back proves that Load saved the migrated URL to disk and
                // did not only return it in memory.
                Assert.Equal("http://127.0.0.1:9701", JObject.Parse(File.ReadAllText(path)).Value<string>("ServerUrl"));

                // 只有 Host/Port、没有 ServerUrl 的旧文件同样迁移
                File.WriteAllText(path, "{\"Host\":\"127.0.0.1\",\"Port\":9702}");
                Assert.Equal("http://127.0.0.1:9702", ((ConnectionConfig)load.Invoke(null, null)).ServerUrl);
            });
        }

        // 记住登录：密码加密保存（文件里不是明文），读回原值；清除后不再读到
        [Fact]
        public void LoginRemember_SaveLoadClear()
        {
            WithTempAppData(cfgDir =>
            {
                // Save writes login-remember.json into the redirected folder, so the next
                // assertion inspects exactly that file.
                LoginRemember.Save("cashier01", "pw-123");
                Assert.DoesNotContain("pw-123", File.ReadAllText(Path.Combine(cfgDir, "login-remember.json")));

                Assert.True(LoginRemember.TryLoad(out var u, out var p));
                Assert.Equal("cashier01", u);
                Assert.Equal("pw-123", p);

                LoginRemember.Clear();
                Assert.False(LoginRemember.TryLoad(out u, out p));
                // After Clear, TryLoad returns false and sets the user-name out value to an empty
                // string, not null.
                Assert.Equal("", u);
            });
        }

        // 接口请求：HMAC 签名覆盖 方法/路径(不含查询串)/时间戳/请求体，并带会话令牌与用户 Id
        [Fact]
        public async Task ApiHelper_SignsRequests()
        {
            // The listener's background task fills both lists. The test reads them only after the
            // awaited request has finished, so index 0 belongs to this call.
            var headers = new List<Dictionary<string, string>>();
            var bodies = new List<string>();
            var listener = StartServer(out string baseUrl, ctx =>
            {
                // Header names are stored case-insensitively, so lookups such as X-Timestamp match
                // however the client spelled them.
                var h = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string k in ctx.Request.Headers) h[k] = ctx.Request.Headers[k];
                headers.Add(h);
                using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) bodies.Add(r.ReadToEnd());
                return (200, "{\"success\":true}");
            });
            // CurrentSession is static, so the previous session id and user id are saved here and
            // restored in finally.
            string oldSid = CurrentSession.SessionId; int oldUid = CurrentSession.UserId;
            CurrentSession.SessionId = "sid-9"; CurrentSession.UserId = 12;
            try
            {
                string path = baseUrl + "/api/items";
                // The URL carries ?page=2, but the expected signature below is built from path
                // without it, so a match proves the query string is left out of the signed text.
                Assert.Equal("{\"success\":true}", await ApiHelper.PostAsync(path + "?page=2", new { name = "苹果" }));

                var req = headers[0];
                // The private constant is read by reflection so that the test can recompute the
                // signature with the same key.
                var secret = (string)typeof(ApiHelper).GetField("SHARED_SECRET", BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue();
                // The signed text is the method, the full URL up to the path (scheme and host
                // included), the X-Timestamp the client sent, and the raw body, joined by
                // newlines.
                var content = "POST\n" + path + "\n" + req["X-Timestamp"] + "\n" + bodies[0];
                using (var h = new HMACSHA256(Encoding.UTF8.GetBytes(secret)))
                {
                    // BitConverter gives upper-case hex separated by dashes; removing the dashes
                    // and lowering the case matches the lower-case hex header.
                    var expect = BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(content))).Replace("-", "").ToLowerInvariant();
                    Assert.Equal(expect, req["X-Internal-Auth"]);
                }
                // The anonymous object arrives as compact JSON, with the non-ASCII name kept as
                // UTF-8 characters rather than escaped.
                Assert.Equal("{\"name\":\"苹果\"}", bodies[0]);
                Assert.Equal("sid-9", req["X-Session-Token"]);
                // UserId 12 travels as the header text "12".
                Assert.Equal("12", req["X-User-Id"]);
            }
            finally
            {
                CurrentSession.SessionId = oldSid; CurrentSession.UserId = oldUid;
                listener.Stop();
            }
        }

        // 服务端返回 {"error":"..."} 时，异常消息就是服务端的原话，而不是笼统的 HTTP 状态
        [Fact]
        public async Task ApiHelper_ErrorBody_BecomesMessage()
        {
            // Every request gets a 400 whose body carries an error field.
            var listener = StartServer(out string baseUrl, ctx => (400, "{\"error\":\"库存不足\"}"));
            try
            {
                // ThrowsAnyAsync accepts any exception type, so only the message is pinned down.
                var ex = await Assert.ThrowsAnyAsync<Exception>(() => ApiHelper.GetAsync(baseUrl + "/api/stock", 3000));
                Assert.Equal("库存不足", ex.Message);
            }
            finally { listener.Stop(); }
        }

        // 401：响应体 sessionExpired=true 才算会话失效（触发 SessionExpired，主窗口据此回到登录）；其他 401 报签名校验失败
        [Fact]
        public async Task ApiHelper_401_SessionExpiredOnlyWhenServerSaysSo()
        {
            // The reply depends on the path: only a URL ending in /expired reports sessionExpired
            // true, and every other path gets a plain 401 with an error text.
            var listener = StartServer(out string baseUrl, ctx => ctx.Request.Url.AbsolutePath.EndsWith("/expired")
                ? (401, "{\"sessionExpired\":true}")
                : (401, "{\"error\":\"签名错误\"}"));
            // fired counts how often SessionExpired is raised. The handler is removed in finally
            // so it does not stay attached to the static event.
            int fired = 0;
            Action onExpired = () => fired++;
            ApiHelper.SessionExpired += onExpired;
            try
            {
                // ThrowsAsync requires exactly SessionExpiredException, not a subclass, and the
                // event must fire once.
                await Assert.ThrowsAsync<SessionExpiredException>(() => ApiHelper.GetAsync(baseUrl + "/api/expired", 3000));
                Assert.Equal(1, fired);

                // A 401 without sessionExpired does not raise the event (fired stays 1). Its
                // message is a fixed prefix followed by the server's error text.
                var ex = await Assert.ThrowsAnyAsync<Exception>(() => ApiHelper.GetAsync(baseUrl + "/api/other", 3000));
                Assert.IsNotType<SessionExpiredException>(ex);
                Assert.Equal("服务端拒绝了本次请求：签名错误", ex.Message);
                Assert.Equal(1, fired);
            }
            finally
            {
                ApiHelper.SessionExpired -= onExpired;
                listener.Stop();
            }
        }

        // 127.0.0.1 上的测试服务端：每个请求交给 handle，回它给出的状态码和 JSON
        private static HttpListener StartServer(out string baseUrl, Func<HttpListenerContext, (int, string)> handle)
        {
            // Binding to port 0 lets the OS choose a free loopback port. The port number is read,
            // then released so HttpListener can claim it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            baseUrl = "http://127.0.0.1:" + port;
            var listener = new HttpListener();
            // HttpListener prefixes must end with a slash.
            listener.Prefixes.Add(baseUrl + "/");
            listener.Start();
            // The accept loop runs in the background and ends when Stop makes GetContextAsync
            // throw; that exception is caught and treated as shutdown.
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await listener.GetContextAsync(); } catch { return; }
                    // handle runs inside the loop, so requests are answered one at a time in the
                    // order they arrive.
                    var (status, json) = handle(ctx);
                    var bytes = Encoding.UTF8.GetBytes(json);
                    ctx.Response.StatusCode = status;
                    ctx.Response.ContentType = "application/json; charset=utf-8";
                    // The length is set before the body is written; closing the output stream
                    // completes the response.
                    ctx.Response.ContentLength64 = bytes.Length;
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    ctx.Response.OutputStream.Close();
                }
            });
            return listener;
        }
    }
}
