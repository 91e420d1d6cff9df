/*
 * Tests the updater's extract-and-replace step through UpdateJob alone. Each test gets a fresh
 * temp install folder holding an exe, a database under data and a settings file. The test builds a
 * zip, runs ApplyPackage, and checks the extract stage's state and detail text and the files on
 * disk. Dispose removes the folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using TalraNix.Updater;
using Xunit;

namespace TalraNix.Tests
{
    // 升级程序的解压替换阶段：只用 UpdateJob，不创建窗口（测试环境没有显示器）
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// The GUID keeps folders apart, and xUnit builds a new instance per test, so each test
        /// gets its own install tree.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "tnx_upd_" + Guid.NewGuid().ToString("N"));
        private readonly string _install;

        public UpdaterTests()
        {
            _install = Path.Combine(_dir, "install");
            Directory.CreateDirectory(Path.Combine(_install, "data"));
            File.WriteAllText(Path.Combine(_install, "talranix.Client.exe"), "old exe");
            File.WriteAllText(Path.Combine(_install, "data", "offline.db"), "db");
            File.WriteAllText(Path.Combine(_install, "receipt_config.json"), "{\"width\":58}");
        }

        public void Dispose()
        {
            // Cleanup errors are swallowed so a leftover locked file cannot fail the test.
            try { Directory.Delete(_dir, true); } catch { }
        }

        // 与客户端 LaunchUpdater 相同的 7 个参数
        private UpdateJob Job(string zip) => UpdateJob.FromArgs(new[]
            { "talranix.Client.exe", _install + Path.DirectorySeparatorChar, zip, "talranix.Client.exe", "0", "1.1.0.0", "0" });

        [Fact]
        public void ApplyPackage_OverwritesPackageFiles_LeavesDataAndSettings()
        {
            string zip = Path.Combine(_dir, "update.zip");
            using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                Add(z, "talranix.Client.exe", "new exe");
                Add(z, "lib/new.dll", "dll");
                Add(z, "Updater/talranix.Updater.exe", "updater");
                // A directory entry beside three files; the stage detail counts only the three
                // files.
                z.CreateEntry("empty/");
            }

            var job = Job(zip);
            Assert.True(job.ApplyPackage(), job.Error);

            Assert.Equal(StageState.Done, job.StageExtract.State);
            Assert.Equal("3 个文件", job.StageExtract.Detail);
            Assert.Equal("new exe", File.ReadAllText(Path.Combine(_install, "talranix.Client.exe")));
            Assert.Equal("dll", File.ReadAllText(Path.Combine(_install, "lib", "new.dll")));
            Assert.Equal("updater", File.ReadAllText(Path.Combine(_install, "Updater", "talranix.Updater.exe")));
            // Files the package does not contain, data/offline.db and receipt_config.json, are
            // left as they were.
            Assert.Equal("db", File.ReadAllText(Path.Combine(_install, "data", "offline.db")));
            Assert.Equal("{\"width\":58}", File.ReadAllText(Path.Combine(_install, "receipt_config.json")));
        }

        [Fact]
        public void ApplyPackage_BrokenZip_FailsStageWithReason()
        {
            string zip = Path.Combine(_dir, "broken.zip");
            // A short file that cannot be read as a complete archive.
            File.WriteAllBytes(zip, new byte[] { 0x50, 0x4B, 0x03, 0x04, 1, 2, 3 });

            var job = Job(zip);
            Assert.False(job.ApplyPackage());

            Assert.Equal(StageState.Failed, job.StageExtract.State);
            Assert.Equal("失败", job.StageExtract.Detail);
            Assert.StartsWith("更新包已损坏", job.Error);
            // The failed extract leaves the old exe in place.
            Assert.Equal("old exe", File.ReadAllText(Path.Combine(_install, "talranix.Client.exe")));
        }

        private static void Add(ZipArchive z, string name, string text)
        {
            // Disposing the writer flushes the text and closes the entry stream before the next
            // entry is created.
            using (var w = new StreamWriter(z.CreateEntry(name).Open())) w.Write(text);
        }
    }
}
