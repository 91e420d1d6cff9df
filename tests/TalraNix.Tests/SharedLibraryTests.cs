/*
 * Exercises the shared library: license-key rejection, reading the brand config file, downloading
 * and copying brand images, and the Smart App Control state override. The brand tests write real
 * files into the runtime brand folder and reload OemConfig's static instance. The download test
 * serves requests from a local HttpListener on a free loopback port. A second AppDomain is used
 * where a call must run with fresh static state.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using TalraNix.Shared.Brand;
using TalraNix.Shared.Config;
using TalraNix.Shared.License;
using TalraNix.Shared.Security;
using Xunit;

// The client's services keep their settings (server address, session, %APPDATA%) in static state: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalraNix.Tests
{
    // One class: the brand folder beside the test assembly and OemConfig's instance are shared state.
    public class SharedLibraryTests
    {
        /// <summary>
        /// Resolved from OemConfig on each access, so every test writes into the same folder.
        /// </summary>
        private static string BrandDir => OemConfig.GetRuntimeBrandDir();

        [Fact]
        public void LicenseRefusesEmptyMalformedUndecodableAndUnsignedKeys()
        {
            // A whitespace-only key counts as empty, three dot-separated parts is a format error,
            // and two parts that are not Base64 fail decoding.
            Assert.Equal("注册码不能为空", LicenseManager.ValidateLicense("  ", "M1").ErrorMessage);
            Assert.Equal("注册码格式错误", LicenseManager.ValidateLicense("a.b.c", "M1").ErrorMessage);
            Assert.Equal("注册码Base64解码失败", LicenseManager.ValidateLicense("@@@.###", "M1").ErrorMessage);

            // A well-formed payload with a signature that does not verify passes the format and
            // decode checks and is then rejected by the signature check.
            string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"mid\":\"M1\",\"sc\":3}"));
            string forged = Convert.ToBase64String(new byte[256]);
            var info = LicenseManager.ValidateLicense(payload + "." + forged, "M1");
            Assert.False(info.IsValid);
            Assert.Equal("注册码签名验证失败，可能被篡改", info.ErrorMessage);
        }

        [Fact]
        public void OemConfigReadsBrandFileAndReportsWhatIsMissing()
        {
            Directory.CreateDirectory(BrandDir);
            string path = OemConfig.GetRuntimeOemPath();
            // With no file, Reload throws FileNotFoundException rather than falling back to
            // defaults.
            File.Delete(path);
            Assert.Throws<FileNotFoundException>(() => OemConfig.Reload());

            File.WriteAllText(path, "{\"productName\":\"塔拉收银\",\"installDir\":\"C:\\\\Talra\"}");
            // A file without company throws InvalidDataException whose message names the missing
            // key.
            var missing = Assert.Throws<InvalidDataException>(() => OemConfig.Reload());
            Assert.Contains("company", missing.Message);

            File.WriteAllText(path, "{\"productName\":\"塔拉收银\",\"company\":\"塔拉\",\"installDir\":\"C:\\\\Talra\"}");
            OemConfig.Reload();
            Assert.Equal("塔拉收银", OemConfig.Instance.ProductName);
            // Port and Website are absent from the file, so these are defaults: 9800 and an empty
            // string.
            Assert.Equal(9800, OemConfig.Instance.Port);
            Assert.Equal("", OemConfig.Instance.Website);
        }

        [Fact]
        public void BrandVisualsDownloadOnceThenAnswerNotModified()
        {
            Directory.CreateDirectory(BrandDir);
            foreach (var f in new[] { "logo.png", "app.ico" }) File.Delete(Path.Combine(BrandDir, f));

            int port = FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            int notModified = 0;
            // A request without If-Modified-Since gets its own URL path as the body plus a fixed
            // Last-Modified. A conditional request gets 304 and is counted. GetContext throws once
            // the listener stops, which ends the loop, and the background flag keeps the thread
            // from holding the process open.
            var serving = new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); } catch { return; }
                    if (ctx.Request.Headers["If-Modified-Since"] != null)
                    {
                        Interlocked.Increment(ref notModified);
                        ctx.Response.StatusCode = 304;
                    }
                    else
                    {
                        byte[] body = Encoding.ASCII.GetBytes(ctx.Request.Url.AbsolutePath);
                        ctx.Response.AddHeader("Last-Modified", "Mon, 01 Jan 2024 00:00:00 GMT");
                        ctx.Response.OutputStream.Write(body, 0, body.Length);
                    }
                    ctx.Response.Close();
                }
            }) { IsBackground = true };
            serving.Start();
            try
            {
                string url = "http://127.0.0.1:" + port;
                // Both files are requested unconditionally here, so the bodies written to disk are
                // the request paths.
                Assert.True(BrandVisualSync.TryDownloadFromService(url));
                Assert.Equal("/api/brand/logo.png", File.ReadAllText(Path.Combine(BrandDir, "logo.png")));
                Assert.Equal("/api/brand/app.ico", File.ReadAllText(Path.Combine(BrandDir, "app.ico")));

                // The per-file throttle lives in static state: a later start is a fresh domain.
                var domain = AppDomain.CreateDomain("later-start", null, AppDomain.CurrentDomain.SetupInformation);
                try
                {
                    domain.SetData("url", url);
                    domain.DoCallBack(DownloadInThisDomain);
                    // In the fresh domain both requests are conditional and each gets 304, so
                    // nothing changes and notModified reaches 2.
                    Assert.False((bool)domain.GetData("changed"));
                }
                finally { AppDomain.Unload(domain); }
                Assert.Equal(2, notModified);
            }
            finally { listener.Stop(); }
        }

        /// <summary>
        /// Runs inside the second domain, exchanging the URL and the result through that domain's
        /// data slots.
        /// </summary>
        private static void DownloadInThisDomain()
        {
            var d = AppDomain.CurrentDomain;
            d.SetData("changed", BrandVisualSync.TryDownloadFromService((string)d.GetData("url")));
        }

        [Fact]
        public void BundledVisualsAreCopiedOnceUntilTheStampChanges()
        {
            // A unique temp folder serves as the app directory; the bundled files are copied into
            // its brand subfolder.
            string app = Path.Combine(Path.GetTempPath(), "tnx-brand-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(app);
            try
            {
                File.WriteAllText(Path.Combine(app, "logo.png"), "logo");
                File.WriteAllText(Path.Combine(app, "app.ico"), "icon");
                Assert.True(BrandVisualSync.SyncBundledToBrandDir(app));
                Assert.Equal("logo", File.ReadAllText(Path.Combine(app, "brand", "logo.png")));
                // A second call with nothing changed copies nothing and returns false.
                Assert.False(BrandVisualSync.SyncBundledToBrandDir(app));

                // Removing one copied file makes the next call copy again and report true.
                File.Delete(Path.Combine(app, "brand", "app.ico"));
                Assert.True(BrandVisualSync.SyncBundledToBrandDir(app));
                Assert.Equal("icon", File.ReadAllText(Path.Combine(app, "brand", "app.ico")));
            }
            finally { Directory.Delete(app, true); }
        }

        [Fact]
        public void SmartAppControlStateFollowsTheOverrideOnlyForKnownValues()
        {
            // The previous value is saved and restored in finally, so later tests see the
            // environment unchanged.
            string old = Environment.GetEnvironmentVariable("WELVILIO_SAC_STATE");
            try
            {
                Environment.SetEnvironmentVariable("WELVILIO_SAC_STATE", "1");
                Assert.Equal(SmartAppControl.SacState.Enforced, SmartAppControl.GetState());
                Assert.True(SmartAppControl.IsEnforced);
                Environment.SetEnvironmentVariable("WELVILIO_SAC_STATE", "7");
                // 7 is not a known state, so GetState does not return it as-is.
                Assert.NotEqual((SmartAppControl.SacState)7, SmartAppControl.GetState());
            }
            finally { Environment.SetEnvironmentVariable("WELVILIO_SAC_STATE", old); }
        }

        private static int FreePort()
        {
            // Binding to port 0 lets the OS pick a free loopback port, which is read and then
            // released for the HttpListener to take.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}
