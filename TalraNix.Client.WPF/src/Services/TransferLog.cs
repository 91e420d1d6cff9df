/*
 * Records data transfers. Begin returns a TransferStep that times one operation and shows it as
 * the current activity; its Done, Fail or Dispose turns it into a single TransferEntry. Append
 * keeps each entry in a capped in-memory list, appends its line to a size-rotated log file, copies
 * failures to a second log, clears the activity and raises Changed. Snapshot and SnapshotText read
 * the list for display or for a text report with session details.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;

namespace TalraNix.Client.WPF.Services;

/// <summary>一条数据传输记录。</summary>
public class TransferEntry
{
    public DateTime Time { get; set; }
    public string Direction { get; set; } = "";
    public string Target { get; set; } = "";
    public string Summary { get; set; } = "";
    public long ElapsedMs { get; set; }
    public bool Ok { get; set; }
    public string Detail { get; set; } = "";

    public string TimeText => Time.ToString("HH:mm:ss");
    /// <summary>
    /// Negative durations show as empty; 999 gives "999ms" and 1500 gives "1.5s".
    /// </summary>
    public string ElapsedText => ElapsedMs >= 0 ? (ElapsedMs < 1000 ? $"{ElapsedMs}ms" : $"{ElapsedMs / 1000.0:0.0}s") : "";
    public string ResultText => Ok ? "成功" : "失败";
    /// <summary>
    /// One line per entry, used by both log files and the report; ElapsedMs is printed raw here,
    /// and Detail is appended with a leading space only when present.
    /// </summary>
    public string LineText => $"[{Time:yyyy-MM-dd HH:mm:ss}] {Direction} {Target} {(string.IsNullOrEmpty(Summary) ? "" : Summary)} {ElapsedMs}ms {ResultText}{(string.IsNullOrEmpty(Detail) ? "" : " " + Detail)}";
}

/// <summary>
/// 进行中的一次传输。用 using 包住「请求 → 反序列化 → 落库」一轮，
/// 构造即显示「正在…」，结束时必调 <see cref="Done"/> 或 <see cref="Fail"/>，
/// 保证界面不会出现「卡住但没提示」。
/// </summary>
public sealed class TransferStep : IDisposable
{
    private readonly string _direction;
    private readonly string _target;
    private readonly Stopwatch _sw;
    /// <summary>
    /// Set by the first Done or Fail so each step yields one entry; later calls, including Dispose,
    /// do nothing.
    /// </summary>
    private bool _closed;

    internal TransferStep(string direction, string target)
    {
        _direction = direction;
        _target = target;
        // Timing starts at Begin, so ElapsedMs spans the using block up to Done or Fail.
        _sw = Stopwatch.StartNew();
        TransferLog.SetActivity($"{direction}：{target} …");
    }

    /// <summary>成功，summary 填关键结果（条数、订单号等）。</summary>
    public void Done(string summary = "")
    {
        if (_closed) return;
        _closed = true;
        TransferLog.Append(new TransferEntry
        {
            Time = DateTime.Now, Direction = _direction, Target = _target,
            Summary = summary, ElapsedMs = _sw.ElapsedMilliseconds, Ok = true, Detail = ""
        });
    }

    /// <summary>失败，error 写原因（含 HTTP 状态码、接口返回、异常信息）。</summary>
    public void Fail(string error)
    {
        if (_closed) return;
        _closed = true;
        TransferLog.Append(new TransferEntry
        {
            Time = DateTime.Now, Direction = _direction, Target = _target,
            Summary = "", ElapsedMs = _sw.ElapsedMilliseconds, Ok = false,
            Detail = string.IsNullOrEmpty(error) ? "失败（无错误信息）" : error
        });
    }

    public void Dispose()
    {
        // A step closed by Done or Fail is left as is; otherwise a failure entry is written here.
        if (!_closed) Fail("未完成（中途异常退出）");
    }
}

/// <summary>
/// 数据传输记录的全局单例。每次传输在这里落一笔，
/// 界面订阅 <see cref="Changed"/> 刷新。
/// </summary>
public static class TransferLog
{
    /// <summary>
    /// Entries beyond 800 are dropped from memory, oldest first; the file keeps them.
    /// </summary>
    private const int MaxMemory = 800;
    /// <summary>
    /// 2 MiB, that is 2,097,152 bytes, before sync.log is rotated.
    /// </summary>
    private const long MaxFileBytes = 2 * 1024 * 1024;
    private static readonly object SyncRoot = new();
    private static readonly List<TransferEntry> Entries = new();

    /// <summary>每当有一笔新记录写入（或「进行中」状态变更）触发，订阅方自行切回 UI 线程刷新。</summary>
    public static event Action? Changed;

    /// <summary>当前是否有正在进行中的传输。</summary>
    public static bool IsBusy => !string.IsNullOrEmpty(CurrentActivity);

    /// <summary>当前正在进行的一件事（没有则为空串）。</summary>
    public static string CurrentActivity { get; private set; } = "";

    /// <summary>落盘位置，便于出问题后直接把文件发出来排查。</summary>
    public static string LogPath
    {
        get
        {
            var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            return Path.Combine(dir, "sync.log");
        }
    }

    /// <summary>开始一次传输；using 块结束时未走 Done/Fail 也会按失败补记。</summary>
    public static TransferStep Begin(string direction, string target) => new(direction, target);

    /// <summary>设置当前进行中的提示，传空字符串会清掉该提示。</summary>
    public static void SetActivity(string? text)
    {
        // Null counts as cleared; the value is one shared slot, overwritten by whichever step set
        // it last.
        CurrentActivity = text ?? "";
        Raise();
    }

    public static IReadOnlyList<TransferEntry> Snapshot()
    {
        // Returns a copy, so callers can iterate while other threads append.
        lock (SyncRoot) return Entries.ToArray();
    }

    internal static void Append(TransferEntry e)
    {
        if (e == null) return;
        lock (SyncRoot)
        {
            Entries.Add(e);
            // With 801 entries, one is removed from the front, leaving the newest 800.
            if (Entries.Count > MaxMemory)
                Entries.RemoveRange(0, Entries.Count - MaxMemory);
            // Any appended entry clears the activity text, whichever step started it.
            CurrentActivity = "";
        }
        // 落盘对**每一条**做，成功也要有。
        WriteFile(e);

        // Failures also go to offline.log, after sync.log.
        if (!e.Ok) OfflineModeLog($"传输失败 {e.LineText}");
        Raise();
    }

    private static void WriteFile(TransferEntry e)
    {
        try
        {
            var path = LogPath;
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            var fi = new FileInfo(path);
            // Once the file passes the limit it is renamed to .old, replacing any earlier .old,
            // and the append below starts a new file, so at most two files exist.
            if (fi.Exists && fi.Length > MaxFileBytes)
            {
                var old = path + ".old";
                try
                {
                    if (File.Exists(old)) File.Delete(old);
                    File.Move(path, old);
                }
                catch { /* 轮转失败不影响记录本身 */ }
            }

            // Appends without a byte order mark; any error here is swallowed, and the in-memory
            // entry is already stored.
            File.AppendAllText(path, e.LineText + Environment.NewLine, new UTF8Encoding(false));
        }
        catch { /* ignore */ }
    }

    private static void OfflineModeLog(string line)
    {
        try
        {
            var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, "offline.log");
            File.AppendAllText(file, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {line}{Environment.NewLine}", new UTF8Encoding(false));
        }
        catch { /* ignore */ }
    }

    private static void Raise()
    {
        // An exception from a subscriber is swallowed so it cannot break the transfer that raised
        // it.
        try { Changed?.Invoke(); } catch { }
    }

    public static string SnapshotText(int max = 200)
    {
        var rows = Snapshot();
        // With 350 entries and max 200, skip is 150 and the newest 200 are printed; with 50
        // entries nothing is skipped.
        var skip = Math.Max(0, rows.Count - max);
        var sb = new StringBuilder();
        sb.AppendLine("=== 数据传输记录 ===");
        sb.AppendLine($"时间：{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        // Each lookup is guarded separately, so a failure drops only its own line.
        try { sb.AppendLine($"客户端版本：{System.Reflection.Assembly.GetEntryAssembly()?.GetName()?.Version}"); } catch { }
        try { sb.AppendLine($"门店：{CurrentSession.StoreName}（ID {CurrentSession.StoreId}）"); } catch { }
        try { sb.AppendLine($"账号：{CurrentSession.Username}"); } catch { }
        try { sb.AppendLine($"离线库：{OfflineStore.DbPath}"); } catch { }
        sb.AppendLine($"本机日志：{LogPath}");
        sb.AppendLine($"共 {rows.Count} 条，以下最近 {rows.Count - skip} 条：");
        sb.AppendLine();
        for (int i = skip; i < rows.Count; i++)
            sb.AppendLine(rows[i].LineText);
        return sb.ToString();
    }

}
