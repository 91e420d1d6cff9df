/*
 * Runs the AI scale host as a child process on the stub SDK and reads its first stdout line as the
 * load result. It then talks to the host over a named pipe, one JSON line per request and one per
 * reply. StartHost has to run before Connect, because the host opens the pipe. Each test ends with
 * a stop command and then waits for the process to exit. Dispose kills a host that is still
 * running and deletes the per-test temp folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TalraNix.Tests
{
    // AI 秤宿主在替身 SDK（stubs/aiscale，build.sh 先编好）上运行，经命名管道一问一答。
    // 管道名固定、同一时刻只能有一个宿主：用到宿主的测试都放进这个集合，不并行。
    [Collection("AiScaleHost")]
    public class AiScaleHostTests : IDisposable
    {
        /// <summary>
        /// The folder is unique per test instance, so frame.jpg and the copied images never collide
        /// between tests or runs.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "tnx_ai_" + Guid.NewGuid().ToString("N"));
        private Process _host;

        public AiScaleHostTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            // Cleanup swallows its own errors, so a host that has already exited or a leftover
            // file cannot replace the test's real failure.
            try { if (_host != null && !_host.HasExited) _host.Kill(); } catch { }
            try { Directory.Delete(_dir, true); } catch { }
        }

        [Fact]
        public void Host_OnStandInSdk_ServesEveryCommand()
        {
            // The stub SDK sits in the SFScalePlugin folder of the stub output, and a successful
            // load prints exactly HOST_READY.
            Assert.Equal("HOST_READY", StartHost(Path.Combine(StubOut(), "SFScalePlugin")));
            using (var pipe = Connect())
            {
                var r = Call(pipe, "{\"cmd\":\"ping\"}");
                Assert.True((bool)r["ok"]);
                Assert.False(string.IsNullOrEmpty((string)r["version"]));

                r = Call(pipe, "{\"cmd\":\"status\"}");
                Assert.True((bool)r["loaded"]);
                Assert.False((bool)r["activated"]);
                Assert.Null(r["error"]);

                // cap：相机画面写到指定路径，是 JPEG
                string pic = Path.Combine(_dir, "frame.jpg");
                // The request is built with JObject so the temp path is escaped as a JSON string;
                // the reply echoes the same path back.
                r = Call(pipe, new JObject { ["cmd"] = "cap", ["path"] = pic }.ToString(Newtonsoft.Json.Formatting.None));
                Assert.Equal(1, (int)r["rc"]);
                Assert.Equal(pic, (string)r["path"]);
                var bytes = File.ReadAllBytes(pic);
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, new[] { bytes[0], bytes[1] });

                // recognize：结果由图片算出（编码取自文件名）
                string named = Path.Combine(_dir, "6901234567890.jpg");
                // The stub takes the item code from the image file name, so a copy named after a
                // code yields that code as the single item.
                File.Copy(pic, named);
                r = Call(pipe, new JObject { ["cmd"] = "recognize", ["image"] = named }.ToString(Newtonsoft.Json.Formatting.None));
                Assert.Equal(1, (int)r["rc"]);
                Assert.False(string.IsNullOrEmpty((string)r["device"]));
                // result is a JSON string nested inside the reply, so it has to be parsed a second
                // time.
                var result = JObject.Parse((string)r["result"]);
                Assert.False(string.IsNullOrEmpty((string)result["requestId"]));
                var item = result["items"].Single();
                Assert.Equal("6901234567890", (string)item["code"]);
                Assert.InRange((double)item["confidence"], 0.01, 1.0);

                // 不带 image：宿主先取图再识别
                r = Call(pipe, "{\"cmd\":\"recognize\"}");
                Assert.True((bool)r["ok"]);
                Assert.Equal(1, (int)r["rc"]);

                // 激活许可总是拒绝，提示为 GBK 解码后的文字
                r = Call(pipe, "{\"cmd\":\"activate\",\"code\":\"TEST-CODE\"}");
                Assert.True((bool)r["ok"]);
                Assert.False((bool)r["activated"]);
                Assert.Contains("未激活", (string)r["message"]);
                // The host keeps the refusal text, and the next status call reports it as
                // lastActivate.
                Assert.Equal((string)r["message"], (string)Call(pipe, "{\"cmd\":\"status\"}")["lastActivate"]);

                r = Call(pipe, "{\"cmd\":\"bogus\"}");
                Assert.False((bool)r["ok"]);
                Assert.Equal("未知命令: bogus", (string)r["error"]);

                r = Call(pipe, "{\"cmd\":\"stop\"}");
                Assert.True((bool)r["bye"]);
            }
            Assert.True(_host.WaitForExit(15000), "宿主收到 stop 后未退出");
        }

        [Fact]
        public void Host_MissingSdkDir_ReportsLoadErrorAndStillServes()
        {
            string missing = Path.Combine(_dir, "none");
            // A missing SDK folder does not stop the host: the first line carries the load error
            // with the full path, and the pipe still opens.
            Assert.Equal("HOST_LOAD_ERROR 未找到 SFScalePlugin 目录: " + missing, StartHost(missing));
            using (var pipe = Connect())
            {
                var r = Call(pipe, "{\"cmd\":\"status\"}");
                Assert.False((bool)r["loaded"]);
                Assert.StartsWith("未找到 SFScalePlugin 目录", (string)r["error"]);

                r = Call(pipe, "{\"cmd\":\"recognize\"}");
                Assert.False((bool)r["ok"]);
                Assert.StartsWith("未找到 SFScalePlugin 目录", (string)r["error"]);

                Assert.True((bool)Call(pipe, "{\"cmd\":\"stop\"}")["bye"]);
            }
            Assert.True(_host.WaitForExit(15000));
        }

        // 仓库根目录下 stubs/aiscale/out（替身的编译输出）；测试程序集有影子副本，按输出目录往上找
        private static string StubOut()
        {
            // Starts at the test output folder and climbs parents until one holds
            // stubs/aiscale/build.sh; dir ends as null if none does, which fails the NotNull
            // check.
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "stubs", "aiscale", "build.sh")))
                dir = dir.Parent;
            Assert.NotNull(dir);
            string outDir = Path.Combine(dir.FullName, "stubs", "aiscale", "out");
            Assert.True(File.Exists(Path.Combine(outDir, "libkernel32.so")), "先运行 stubs/aiscale/build.sh");
            return outDir;
        }

        // 启动宿主（libkernel32.so 经 LD_LIBRARY_PATH 找到），返回它输出的第一行
        private string StartHost(string sdkDir)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TalraNix.AiScale.Host.exe");
            // On Mono the exe path goes to the mono launcher as its first argument; otherwise the
            // exe is started directly with only the --sdk-dir argument.
            bool mono = Type.GetType("Mono.Runtime") != null;
            // UTF-8 without a BOM keeps a byte-order mark out of the first line, so it can compare
            // equal to the expected Chinese error text.
            var psi = new ProcessStartInfo
            {
                FileName = mono ? "mono" : exe,
                Arguments = (mono ? "\"" + exe + "\" " : "") + "--sdk-dir \"" + sdkDir + "\"",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = new UTF8Encoding(false)
            };
            string ld = Environment.GetEnvironmentVariable("LD_LIBRARY_PATH");
            // The stub output folder goes first so libkernel32.so is found there; an empty
            // existing value adds no trailing colon.
            psi.EnvironmentVariables["LD_LIBRARY_PATH"] = StubOut() + (string.IsNullOrEmpty(ld) ? "" : ":" + ld);
            _host = Process.Start(psi);
            // ReadLine blocks, so it runs on a task that is waited on for up to 30 s; a host that
            // prints nothing fails the test instead of hanging it.
            var first = Task.Run(() => _host.StandardOutput.ReadLine());
            Assert.True(first.Wait(30000), "宿主未输出启动结果");
            return first.Result;
        }

        private static NamedPipeClientStream Connect()
        {
            var pipe = new NamedPipeClientStream(".", "TalraNix.AiScale.Host.v1", PipeDirection.InOut);
            pipe.Connect(10000);
            return pipe;
        }

        private static JObject Call(Stream pipe, string line)
        {
            var data = Encoding.UTF8.GetBytes(line + "\n");
            pipe.Write(data, 0, data.Length);
            var buf = new MemoryStream();
            int b;
            while ((b = pipe.ReadByte()) >= 0 && b != '\n') buf.WriteByte((byte)b);
            // A trailing carriage return is dropped in case the host ends its lines with CRLF.
            return JObject.Parse(Encoding.UTF8.GetString(buf.ToArray()).TrimEnd('\r'));
        }
    }
}
