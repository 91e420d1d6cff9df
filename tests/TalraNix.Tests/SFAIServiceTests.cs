/*
 * Runs SFAIService end to end against the host executable beside the test output. The test starts
 * the host, waits until it runs, walks each service call to its host command, then stops it. The
 * service instance, its host and the OnInitialized handler are used by every step, so the steps
 * must run in this order.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using TalraNix.Client.WPF.Services;
using Xunit;

namespace TalraNix.Tests
{
    // 客户端这一侧：SFAIService 从自己目录启动宿主（替身插件与 libkernel32.so 随客户端输出），逐条映射到宿主命令
    [Collection("AiScaleHost")]
    public class SFAIServiceTests
    {
        [Fact]
        public async System.Threading.Tasks.Task Service_StartsHostAndMapsEachMemberToItsCommand()
        {
            var svc = SFAIService.GetOrCreate(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SFScalePlugin", "SFScalePlugin.exe"), 0);
            // The out error text is the assertion message, so a failed start shows its reason.
            Assert.True(svc.StartPlugin(true, out string error), error);
            try
            {
                var sw = Stopwatch.StartNew();
                while (!svc.IsRunning && sw.ElapsedMilliseconds < 15000) Thread.Sleep(200);
                Assert.True(svc.IsRunning);

                string initMessage = null;
                // Subscribed before InitAIAsync so the message raised during initialisation is
                // captured.
                svc.OnInitialized += (ok, msg) => initMessage = msg;
                // 厂商激活由替身 SDK 代表，始终拒绝：引擎加载了但未激活
                Assert.False(await svc.InitAIAsync());
                Assert.Equal("AI 引擎未激活", initMessage);
                Assert.False(svc.IsInitialized);
                Assert.False(await svc.CheckActiveAsync());
                var act = await svc.ActivateAsync("ABCD-1234");
                Assert.False(act.Activated);
                Assert.False(string.IsNullOrEmpty(act.Message));

                byte[] jpeg = Convert.FromBase64String(await svc.GetPictureAsync());
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, new[] { jpeg[0], jpeg[1] });

                var result = await svc.RecognizeAsync(1);
                Assert.False(string.IsNullOrEmpty(result.RequestId));
                Assert.Single(result.Items);
                Assert.False(string.IsNullOrEmpty(result.Items[0].Code));
                Assert.False(await svc.ConfirmAsync(result.Items[0].Code, result.Items[0].Name));
            }
            finally
            {
                // Stopping is asserted in finally so the host is shut down even when an earlier
                // assertion throws.
                Assert.True(svc.StopPlugin(out error), error);
            }
            Assert.False(svc.IsRunning);
        }
    }
}
