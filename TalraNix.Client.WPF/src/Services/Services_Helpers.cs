/*
 * Tracks per-document print counts, document-save navigation settings, receipt printing with cash
 * drawer control, and express waybill data for the client. DocStateHelper keeps a counter per
 * document number in a JSON file beside the executable; the file is loaded once, access is guarded
 * by a lock, and ComposeStatus appends the count to a status text. DocumentSettings pulls a global
 * return-after-save flag and per-document overrides from the server and resolves them per document
 * key. EscPosPrinter builds ESC/POS byte sequences in a memory stream and sends them by one of
 * three routes (Windows spooler, raw LPT device write or serial port), chosen from the mode and
 * port type given at construction. The Express classes turn server JSON into config, shipment and
 * result objects, with defaults for missing fields.
 */
using System;
using System.Net.Http;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO.Ports;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Shared.Config;

namespace TalraNix.Client.WPF.Services
{
    public static class DocStateHelper
    {
        /// <summary>
        /// Stored in the application base directory, so counts survive restarts and are shared by
        /// whoever runs this install.
        /// </summary>
        private static readonly string FilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "doc_print_counts.json");
        /// <summary>
        /// Null until the first Load. After that, the same dictionary is reused and mutated, so the
        /// file is read at most once per process. Keys are trimmed document numbers compared
        /// case-sensitively.
        /// </summary>
        private static Dictionary<string, int> _counts;
        /// <summary>
        /// Serializes GetPrintCount and IncreasePrintCount so the lazy load, the read-modify-write
        /// of a count and the file write never interleave.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Returns the cached dictionary or fills it from disk. A missing file, a JSON null body or
        /// any read or parse exception leaves an empty dictionary, which is then cached, so the
        /// next increment rewrites the file with only counts made since. Callers hold _lock.
        /// </summary>
        private static Dictionary<string, int> Load()
        {
            if (_counts != null) return _counts;
            try
            {
                if (File.Exists(FilePath))
                {
                    var json = File.ReadAllText(FilePath);
                    _counts = JsonConvert.DeserializeObject<Dictionary<string, int>>(json) ?? new Dictionary<string, int>();
                }
                else
                {
                    _counts = new Dictionary<string, int>();
                }
            }
            catch { _counts = new Dictionary<string, int>(); }
            return _counts;
        }

        /// <summary>
        /// Writes the whole dictionary each time. Write failures are swallowed, so the in-memory
        /// count still goes up while the file keeps its earlier content.
        /// </summary>
        private static void Save()
        {
            try
            {
                var json = JsonConvert.SerializeObject(_counts ?? new Dictionary<string, int>());
                File.WriteAllText(FilePath, json);
            }
            catch { }
        }

        public static int GetPrintCount(string documentNo)
        {
            // Blank numbers count as never printed and don't trigger a file load.
            if (string.IsNullOrWhiteSpace(documentNo)) return 0;
            lock (_lock)
            {
                var counts = Load();
                // Trimming matches the key form written by IncreasePrintCount, so " A100 " and
                // "A100" read the same entry.
                return counts.TryGetValue(documentNo.Trim(), out var c) ? c : 0;
            }
        }

        public static void IncreasePrintCount(string documentNo)
        {
            // Blank numbers are ignored rather than stored under an empty key.
            if (string.IsNullOrWhiteSpace(documentNo)) return;
            lock (_lock)
            {
                var counts = Load();
                var key = documentNo.Trim();
                var current = counts.TryGetValue(key, out var c) ? c : 0;
                // Each call adds exactly one and saves at once; e.g. a document already printed
                // twice holds 2 and becomes 3 on disk.
                counts[key] = current + 1;
                Save();
            }
        }

        /// <summary>合成状态：baseStatus + " · 已打印N次"，无打印则返回原 baseStatus。</summary>
        public static string ComposeStatus(string baseStatus, string documentNo)
        {
            // Goes through GetPrintCount, so trimming and locking apply here too. Example: base
            // "已审核" with count 2 gives "已审核 · 已打印2次"; with count 0 the base is returned unchanged,
            // and a null base becomes an empty string.
            var n = GetPrintCount(documentNo);
            return n <= 0 ? (baseStatus ?? "") : $"{baseStatus} · 已打印{n}次";
        }
    }

    public static class DocumentSettings
    {
        /// <summary>
        /// Global default; it stays true until a successful server reply explicitly says false.
        /// </summary>
        public static bool ReturnAfterSave { get; private set; } = true;
        /// <summary>
        /// Per-document flags keyed by document key and matched ignoring case, so "SO" and "so"
        /// share one entry.
        /// </summary>
        public static Dictionary<string, bool> Overrides { get; } = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Fetches settings with a 10000 timeout argument and hands the body to Apply. Any
        /// exception, including a parse error thrown inside Apply, is swallowed and leaves the
        /// previous values in place.
        /// </summary>
        public static async System.Threading.Tasks.Task SyncFromServerAsync()
        {
            try
            {
                var resp = await ApiHelper.GetAsync("/api/document-settings", 10000);
                Apply(resp);
            }
            catch { /* 静默忽略，保留当前设置 */ }
        }

        /// <summary>
        /// Settings change only when the reply has "success" true; otherwise, including for an
        /// empty body, nothing is touched. Invalid JSON throws from JObject.Parse, so direct
        /// callers must handle that.
        /// </summary>
        public static void Apply(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return;
            var top = Newtonsoft.Json.Linq.JObject.Parse(json);
            if (top["success"] == null || !top["success"].Value<bool>()) return;
            // Accepts both a wrapped shape with a "data" object and a flat one, falling back to
            // the top-level object when "data" is absent or not an object.
            var data = top["data"] as Newtonsoft.Json.Linq.JObject ?? top;
            // Only an explicit false disables returning to the list; a missing or null value gives
            // true.
            ReturnAfterSave = data.Value<bool?>("returnAfterSave") != false;
            // Overrides are replaced rather than merged, so a key dropped on the server stops
            // applying after the next successful sync.
            Overrides.Clear();
            var overObj = data["overrides"] as Newtonsoft.Json.Linq.JObject;
            if (overObj != null)
            {
                foreach (var p in overObj.Properties())
                {
                    if (string.IsNullOrWhiteSpace(p.Name)) continue;
                    // Non-boolean values, such as the string "true" or null, are skipped, so that
                    // document falls back to the global default.
                    if (p.Value.Type == Newtonsoft.Json.Linq.JTokenType.Boolean)
                        Overrides[p.Name] = p.Value.Value<bool>();
                }
            }
        }

        /// <summary>返回该单据覆盖值；无覆盖返回 null（走全局）。</summary>
        public static bool? GetOverride(string docKey)
        {
            // A null or empty key never matches, so callers passing no key always get the global
            // value.
            if (!string.IsNullOrEmpty(docKey) && Overrides.TryGetValue(docKey, out var v)) return v;
            return null;
        }

        /// <summary>
        /// 保存成功后调用：返回 true 表示应关闭处理界面返回单据列表；
        /// false 表示用户选了"保存后继续留用处理界面"。
        /// 优先级：该单据覆盖 > 全局默认。
        /// </summary>
        public static bool ShouldReturnToList(string docKey)
        {
            // Example: with ReturnAfterSave true and an override of false for this key, the result
            // is false; with no override it is true.
            return GetOverride(docKey) ?? ReturnAfterSave;
        }
    }

    /// <summary>
    /// 小票热敏打印机驱动（支持直连串口/LPT，或通过 Windows 驱动打印）
    /// 支持两种模式：port（串口/LPT直连）和 driver（Windows GDI 打印机）
    /// </summary>
    public class EscPosPrinter
    {
        /// <summary>
        /// Uppercased at construction, so "lpt" and "LPT" both reach SendToLpt.
        /// </summary>
        private readonly string _portType;
        private readonly string _portName;
        private readonly int _baudRate;
        private readonly string _driverPrinter;
        /// <summary>
        /// Lowercased at construction. "driver" and "none" are checked by name, and any other value
        /// takes the port route.
        /// </summary>
        private readonly string _printMode;

        /// <summary>
        /// 驱动打印 (driver 模式): 使用 Windows GDI Win32 API 打印到指定打印机
        /// </summary>
        [DllImport("winspool.Drv", EntryPoint = "OpenPrinter", SetLastError = true)]
        private static extern bool OpenPrinter(string printerName, out IntPtr hPrinter, IntPtr pDefault);

        /// <summary>
        /// Each winspool call below reports failure by returning false. Because SetLastError is
        /// set, the error code is then read from Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "StartDocPrinter", SetLastError = true)]
        private static extern bool StartDocPrinter(IntPtr hPrinter, int level, ref DOC_INFO_1 pDocInfo);

        [DllImport("winspool.Drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "WritePrinter", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr hPrinter, byte[] pBuf, int cbBuf, out int pcWritten);

        /// <summary>
        /// The Ansi layout with LPStr fields matches the level-1 document info that StartDocPrinter
        /// receives when called with level 1.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct DOC_INFO_1
        {
            [MarshalAs(UnmanagedType.LPStr)] public string pDocName;
            [MarshalAs(UnmanagedType.LPStr)] public string pOutputFile;
            [MarshalAs(UnmanagedType.LPStr)] public string pDataType;
        }

        /// <summary>
        /// CreateFile 直接写 LPT/COM 端口，绕过 Windows 打印队列（适用于原始热敏打印机）
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateFile", SetLastError = true)]
        private static extern IntPtr CreateFile(
            string lpFileName,
            uint dwDesiredAccess,
            uint dwShareMode,
            IntPtr lpSecurityAttributes,
            uint dwCreationDisposition,
            uint dwFlagsAndAttributes,
            IntPtr hTemplateFile);

        [DllImport("kernel32.dll", EntryPoint = "WriteFile", SetLastError = true)]
        private static extern bool WriteFile(
            IntPtr hFile,
            byte[] lpBuffer,
            uint nNumberOfBytesToWrite,
            out IntPtr lpNumberOfBytesWritten,
            IntPtr lpOverlapped);

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// CreateFile signals failure with this handle value, not with zero.
        /// </summary>
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
        private const uint GENERIC_WRITE = 0x40000000;
        private const uint OPEN_EXISTING = 3;

        /// <summary>
        /// Null arguments fall back to port mode, COM type and COM1. The default empty driver name
        /// makes driver mode throw at send time.
        /// </summary>
        public EscPosPrinter(string mode, string portType, string portName,
                             int baudRate = 9600, string driverName = "")
        {
            _printMode = (mode ?? "port").ToLower();
            _portType = (portType ?? "COM").ToUpper();
            _portName = portName ?? "COM1";
            _baudRate = baudRate;
            _driverPrinter = driverName ?? "";
        }

        /// <summary>
        /// Driver-only constructor: port fields are empty, and the baud rate is not used on the
        /// spooler route.
        /// </summary>
        public EscPosPrinter(string driverPrinterName)
        {
            _printMode = "driver";
            _portType = "";
            _portName = "";
            _baudRate = 9600;
            _driverPrinter = driverPrinterName ?? "";
        }

        /// <summary>
        /// Routing order: driver mode or a DRIVER port type wins, then LPT. Every other type,
        /// including COM and unknown ones, goes to the serial port.
        /// </summary>
        private void SendRaw(byte[] data)
        {
            if (_printMode == "driver" || _portType == "DRIVER")
            {
                SendToDriver(data);
            }
            else if (_portType == "LPT")
            {
                SendToLpt(data);
            }
            else
            {
                SendToCom(data);
            }
        }

        /// <summary>
        /// 直接写 LPT 端口，不经过 Windows 打印队列（适用于原始打印机）
        /// </summary>
        private void SendToLpt(byte[] data)
        {
            // Adds the Win32 device namespace prefix unless it is already present; e.g. "LPT1"
            // becomes "\\.\LPT1".
            string lptName = _portName.StartsWith(@"\\.\") ? _portName : @"\\.\" + _portName;
            // Share mode 0 asks for exclusive access, and OPEN_EXISTING fails if no such device
            // exists; either failure's code goes into the thrown IOException.
            IntPtr hPort = CreateFile(lptName, GENERIC_WRITE, 0, IntPtr.Zero,
                                      OPEN_EXISTING, 0, IntPtr.Zero);
            if (hPort == INVALID_HANDLE_VALUE)
            {
                int err = Marshal.GetLastWin32Error();
                throw new IOException($"无法打开LPT端口 {_portName}，错误码: {err}");
            }
            try
            {
                IntPtr written;
                if (!WriteFile(hPort, data, (uint)data.Length, out written, IntPtr.Zero))
                {
                    int err = Marshal.GetLastWin32Error();
                    throw new IOException($"写入LPT端口失败，错误码: {err}");
                }
            }
            finally
            {
                // Closes the handle whether or not the write succeeded. Only an opened handle
                // reaches here, because the invalid case already threw.
                CloseHandle(hPort);
            }
        }

        /// <summary>
        /// Sends the whole buffer over an 8-N-1 serial link at the configured baud rate.
        /// </summary>
        private void SendToCom(byte[] data)
        {
            // 验证端口是否存在于系统中
            if (_portName.StartsWith("COM", StringComparison.OrdinalIgnoreCase) ||
                _portName.StartsWith("LPT", StringComparison.OrdinalIgnoreCase))
            {
                // Names starting with COM or LPT must appear in the system's serial port list.
                // Other names skip this check and can fail only at Open.
                var available = SerialPort.GetPortNames();
                bool exists = false;
                foreach (var p in available)
                {
                    if (p.Equals(_portName, StringComparison.OrdinalIgnoreCase)) { exists = true; break; }
                }
                if (!exists)
                {
                    throw new IOException($"端口 {_portName} 不存在，请检查打印机连接");
                }
            }

            using (SerialPort serial = new SerialPort(_portName, _baudRate, Parity.None, 8, StopBits.One))
            {
                // With three-second timeouts, a write that can't finish raises a TimeoutException
                // instead of blocking indefinitely.
                serial.WriteTimeout = 3000;
                serial.ReadTimeout = 3000;
                serial.Open();
                serial.Write(data, 0, data.Length);
                // The using block also disposes the port if Open or Write throws, so the port is
                // released on failure paths too.
                serial.Close();
            }
        }

        /// <summary>
        /// 通过 Windows GDI Win32 API (winspool.Drv) 发送原始 ESC/POS 数据到指定打印机
        /// 使用 RAW 数据类型，由打印机原始处理硬件格式指令
        /// </summary>
        private void SendToDriver(byte[] data)
        {
            // Checked before any spooler call, so a missing name fails fast with a clear message.
            if (string.IsNullOrEmpty(_driverPrinter))
                throw new InvalidOperationException("未指定打印机驱动名称");

            SendRawToPrinter(_driverPrinter, data);
        }

        private void SendRawToPrinter(string printerName, byte[] data)
        {
            IntPtr hPrinter;
            // The RAW data type makes the spooler pass the ESC/POS bytes to the printer unchanged.
            // The document name, built from the OEM product name, is what the print queue shows.
            DOC_INFO_1 docInfo = new DOC_INFO_1 { pDocName = $"{OemConfig.Instance.ProductName} Receipt", pOutputFile = null, pDataType = "RAW" };

            if (!OpenPrinter(printerName, out hPrinter, IntPtr.Zero))
            {
                int err = Marshal.GetLastWin32Error();
                throw new IOException($"无法打开打印机 '{printerName}'，错误码: {err}");
            }

            // Nested try/finally blocks pair each started stage with its end in reverse order:
            // page, then document, then printer handle. A failure at any stage closes only what
            // was opened.
            try
            {
                if (!StartDocPrinter(hPrinter, 1, ref docInfo))
                {
                    int err = Marshal.GetLastWin32Error();
                    throw new IOException($"StartDocPrinter失败，错误码: {err}");
                }

                try
                {
                    if (!StartPagePrinter(hPrinter))
                    {
                        int err = Marshal.GetLastWin32Error();
                        throw new IOException($"StartPagePrinter失败，错误码: {err}");
                    }

                    try
                    {
                        int written;
                        if (!WritePrinter(hPrinter, data, data.Length, out written))
                        {
                            int err = Marshal.GetLastWin32Error();
                            throw new IOException($"WritePrinter失败，错误码: {err}");
                        }
                    }
                    finally
                    {
                        EndPagePrinter(hPrinter);
                    }
                }
                finally
                {
                    EndDocPrinter(hPrinter);
                }
            }
            finally
            {
                ClosePrinter(hPrinter);
            }
        }

        // 静态方法：构建ESC/POS命令
        public static byte[] InitPrinter() => new byte[] { 0x1B, 0x40 };
        public static byte[] PrintAndLineFeed() => new byte[] { 0x0A };
        /// <summary>
        /// The line count is cast to a single byte, so values above 255 wrap.
        /// </summary>
        public static byte[] PrintAndFeedLines(int n) => new byte[] { 0x1B, 0x64, (byte)n };
        /// <summary>
        /// The alignment value is written as a raw byte; TestPrint passes 1 for centered and 0 for
        /// left.
        /// </summary>
        public static byte[] SetAlignment(int align) => new byte[] { 0x1B, 0x61, (byte)align };
        public static byte[] SetBold(bool bold) => new byte[] { 0x1B, 0x45, (byte)(bold ? 1 : 0) };

        public static byte[] SetCharSize(int widthMultiple, int heightMultiple)
        {
            // Packs the height into the high nibble and the width into the low nibble, each minus
            // one; e.g. (2,2) gives (1<<4)|1 = 0x11, and (1,1) gives 0.
            byte mode = (byte)(((heightMultiple - 1) << 4) | (widthMultiple - 1));
            return new byte[] { 0x1D, 0x21, mode };
        }

        public static byte[] SetUnderline(int mode) => new byte[] { 0x1B, 0x2D, (byte)mode };

        public static byte[] CutPaper(bool fullCut = true)
            => new byte[] { 0x1D, 0x56, (byte)(fullCut ? 0 : 1) };

        /// <summary>
        /// Every receipt and test path here passes 3 feed lines.
        /// </summary>
        public static byte[] CutPaperWithFeed(int feedLines = 3)
            => new byte[] { 0x1D, 0x56, 0x41, (byte)feedLines };

        /// <summary>
        /// Pin and timing values go out as single bytes; every caller here passes 0, 50, 50.
        /// </summary>
        public static byte[] OpenCashDrawerCommand(int pin = 0, int t1 = 50, int t2 = 50)
            => new byte[] { 0x1B, 0x70, (byte)pin, (byte)t1, (byte)t2 };

        public static byte[] RealTimeOpenCashDrawer()
            => new byte[] { 0x10, 0x14, 0x01, 0x01 };

        /// <summary>
        /// GB18030 keeps ASCII characters at one byte each. The fixed length 33 used when writing
        /// PrintSeparator's output relies on that.
        /// </summary>
        public static byte[] PrintLine(string text)
            => Encoding.GetEncoding("GB18030").GetBytes(text + "\n");

        /// <summary>
        /// With the defaults this is 32 dashes plus a newline, 33 bytes.
        /// </summary>
        public static byte[] PrintSeparator(char ch = '-', int width = 32)
            => PrintLine(new string(ch, width));

        /// <summary>
        /// Widths are counted in .NET chars. Example: "ABC" in 10 gives padding (10-3)/2 = 3;
        /// PadLeft(6) yields "   ABC", and PadRight(10) adds 4 trailing spaces. An odd leftover
        /// goes to the right, longer text is cut to the width, and null or empty text yields all
        /// spaces.
        /// </summary>
        public static string CenterText(string text, int totalWidth)
        {
            if (string.IsNullOrEmpty(text)) return new string(' ', totalWidth);
            int len = text.Length;
            if (len >= totalWidth) return text.Substring(0, totalWidth);
            int padding = (totalWidth - len) / 2;
            return text.PadLeft(len + padding).PadRight(totalWidth);
        }

        /// <summary>
        /// Builds init, one GB18030 line per entry, a 3-line feed and an optional cut, then sends
        /// them through a new port-mode printer. The fixed byte counts in each Write equal the
        /// lengths of the arrays the command builders return.
        /// </summary>
        public static void PrintReceiptPort(string portName, string portType,
            int baudRate, List<string> lines, bool autoCut)
        {
            var p = new EscPosPrinter("port", portType, portName, baudRate);
            var gb = Encoding.GetEncoding("GB18030");
            using (var ms = new MemoryStream())
            {
                ms.Write(InitPrinter(), 0, 2);
                foreach (string line in lines)
                {
                    byte[] b = gb.GetBytes(line + "\n");
                    ms.Write(b, 0, b.Length);
                }
                ms.Write(PrintAndFeedLines(3), 0, 3);
                if (autoCut)
                    ms.Write(CutPaperWithFeed(3), 0, 4);
                p.SendRaw(ms.ToArray());
            }
        }

        /// <summary>
        /// Produces the same byte stream as PrintReceiptPort but routes it through the Windows
        /// spooler to the named printer.
        /// </summary>
        public static void PrintReceiptDriver(string driverPrinterName, List<string> lines, bool autoCut)
        {
            var p = new EscPosPrinter(driverPrinterName);
            var gb = Encoding.GetEncoding("GB18030");
            using (var ms = new MemoryStream())
            {
                ms.Write(InitPrinter(), 0, 2);
                foreach (string line in lines)
                {
                    byte[] b = gb.GetBytes(line + "\n");
                    ms.Write(b, 0, b.Length);
                }
                ms.Write(PrintAndFeedLines(3), 0, 3);
                if (autoCut)
                    ms.Write(CutPaperWithFeed(3), 0, 4);
                p.SendRaw(ms.ToArray());
            }
        }

        /// <summary>
        /// Sends init, the drawer pulse command and the real-time drawer command in one buffer; no
        /// receipt is printed.
        /// </summary>
        public static void OpenCashDrawerPort(string portName, string portType, int baudRate)
        {
            var p = new EscPosPrinter("port", portType, portName, baudRate);
            using (var ms = new MemoryStream())
            {
                ms.Write(InitPrinter(), 0, 2);
                ms.Write(OpenCashDrawerCommand(0, 50, 50), 0, 5);
                ms.Write(RealTimeOpenCashDrawer(), 0, 4);
                p.SendRaw(ms.ToArray());
            }
        }

        public static void OpenCashDrawerDriver(string driverPrinterName)
        {
            var p = new EscPosPrinter(driverPrinterName);
            using (var ms = new MemoryStream())
            {
                ms.Write(InitPrinter(), 0, 2);
                ms.Write(OpenCashDrawerCommand(0, 50, 50), 0, 5);
                ms.Write(RealTimeOpenCashDrawer(), 0, 4);
                p.SendRaw(ms.ToArray());
            }
        }

        /// <summary>
        /// 测试打印：按当前打印机配置打印一张测试小票
        /// 用于验证打印机连接和打印功能是否正常
        /// </summary>
        public void TestPrint()
        {
            // Unlike PrintReceipt, this has no "none" check and always sends through SendRaw. The
            // title is set centered, bold and double size, and those settings are reset before the
            // body lines.
            using (var ms = new MemoryStream())
            {
                ms.Write(InitPrinter(), 0, 2);
                ms.Write(SetAlignment(1), 0, 3);  // 居中
                ms.Write(SetBold(true), 0, 3);
                ms.Write(SetCharSize(2, 2), 0, 3);
                byte[] titleBytes = PrintLine("*** 打印测试 ***");
                ms.Write(titleBytes, 0, titleBytes.Length);
                ms.Write(SetBold(false), 0, 3);
                ms.Write(SetCharSize(1, 1), 0, 3);
                ms.Write(PrintSeparator('-', 32), 0, 33);

                ms.Write(SetAlignment(0), 0, 3);  // 左对齐
                // Prints the local time, so successive tests can be told apart on paper.
                byte[] timeBytes = PrintLine("打印时间: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                ms.Write(timeBytes, 0, timeBytes.Length);

                // Shows the driver name only in driver mode; otherwise the port name and type are
                // printed, whatever route SendRaw then takes.
                if (_printMode == "driver")
                {
                    byte[] modeBytes = PrintLine("打印驱动: " + _driverPrinter);
                    ms.Write(modeBytes, 0, modeBytes.Length);
                }
                else
                {
                    byte[] portBytes = PrintLine("打印机端口: " + _portName);
                    ms.Write(portBytes, 0, portBytes.Length);
                    byte[] typeBytes = PrintLine("端口类型: " + _portType);
                    ms.Write(typeBytes, 0, typeBytes.Length);
                }

                ms.Write(PrintSeparator('-', 32), 0, 33);

                ms.Write(SetAlignment(1), 0, 3);  // 居中
                byte[] okBytes = PrintLine("打印正常!");
                ms.Write(okBytes, 0, okBytes.Length);

                ms.Write(PrintAndFeedLines(3), 0, 3);
                ms.Write(CutPaperWithFeed(3), 0, 4);
                SendRaw(ms.ToArray());
            }
        }

        // 实例方法：根据打印模式打印
        public void PrintReceipt(List<string> lines, bool autoCut = true)
        {
            // "none" skips output entirely. Driver mode uses the stored printer name and anything
            // else the stored port settings, each through a new printer built by the static
            // helpers.
            if (_printMode == "none")
            {
                // 不打印
                return;
            }
            else if (_printMode == "driver")
            {
                PrintReceiptDriver(_driverPrinter, lines, autoCut);
            }
            else
            {
                PrintReceiptPort(_portName, _portType, _baudRate, lines, autoCut);
            }
        }

        /// <summary>
        /// Uses the same mode dispatch as PrintReceipt, with "none" returning without output.
        /// </summary>
        public void OpenCashDrawer()
        {
            if (_printMode == "none")
            {
                return;
            }
            else if (_printMode == "driver")
            {
                OpenCashDrawerDriver(_driverPrinter);
            }
            else
            {
                OpenCashDrawerPort(_portName, _portType, _baudRate);
            }
        }

        /// <summary>
        /// 实例方法：发出开钱箱命令（不打印小票）
        /// 使用初始化 + ESC p（开钱柜） + DLE DC4（多型号开钱柜）三条命令
        /// </summary>
        public void OpenCashDrawerInstance()
        {
            // Unlike OpenCashDrawer, this has no "none" check; the bytes go through SendRaw
            // according to this instance's mode and port type.
            using (var ms = new MemoryStream())
            {
                ms.Write(InitPrinter(), 0, 2);
                ms.Write(OpenCashDrawerCommand(0, 50, 50), 0, 5);
                ms.Write(RealTimeOpenCashDrawer(), 0, 4);
                SendRaw(ms.ToArray());
            }
        }
    }

    /// <summary>快递运单配置（店铺级）</summary>
    public class ExpressConfig
    {
        /// <summary>
        /// These initializers match the fallbacks FromJson uses when the server omits a field.
        /// </summary>
        public bool Enabled = true;
        public string Provider = "mock";
        public string ExpressCompany = "STO";
        public string CustomerCode = "";
        public bool ApiKeyConfigured;     // 服务端是否已配密钥
        /// <summary>
        /// Only a masked tail is held on the client; ApiKeyConfigured tells whether the server
        /// holds a key at all.
        /// </summary>
        public string ApiKeyTail = "";    // 掩码尾号
        public string TemplateId = "";
        public int PaperWidthMm = 100;
        public int PaperHeightMm = 180;
        public string SendBy = "0";       // 0=商家寄 1=上门揽
        /// <summary>
        /// An empty or "mock" provider counts as mock, so a config with no provider behaves as
        /// mock.
        /// </summary>
        public bool IsMock => string.IsNullOrEmpty(Provider) || Provider == "mock";
        public bool MockFail;              // 演示失败开关
        public bool CanEditGlobal;         // 客户端管理员可编辑全局
        /// <summary>
        /// A null token yields the default config, and each missing field falls back to its
        /// initializer's value; e.g. no "paperWidthMm" keeps 100.
        /// </summary>
        public static ExpressConfig FromJson(JToken t)
        {
            var c = new ExpressConfig();
            if (t == null) return c;
            c.Enabled = t["enabled"]?.Value<bool?>() ?? true;
            c.Provider = t["provider"]?.ToString() ?? "mock";
            c.ExpressCompany = t["expressCompany"]?.ToString() ?? "STO";
            c.CustomerCode = t["customerCode"]?.ToString() ?? "";
            c.ApiKeyConfigured = t["apiKeyConfigured"]?.Value<bool?>() ?? false;
            c.ApiKeyTail = t["apiKeyTail"]?.ToString() ?? "";
            c.TemplateId = t["templateId"]?.ToString() ?? "";
            c.PaperWidthMm = ApiHelper.SafeGetInt(t["paperWidthMm"], 100);
            c.PaperHeightMm = ApiHelper.SafeGetInt(t["paperHeightMm"], 180);
            c.SendBy = t["sendBy"]?.ToString() ?? "0";
            c.MockFail = t["mockFail"]?.Value<bool?>() ?? false;
            c.CanEditGlobal = t["canEditGlobal"]?.Value<bool?>() ?? false;
            return c;
        }
    }

    /// <summary>一条运单/托寄记录</summary>
    public class ExpressShipment
    {
        public int Id;
        public int OrderId;
        public string DocumentNo = "";
        public string StoreName = "";
        public string CustomerName = "";
        public string ExpressCompany = "";
        public string ServiceType = "";
        public string WaybillNo = "";
        public string FreightPayType = "";
        public double Weight;
        public int PackageCount = 1;
        public string ReceiverName = "";
        public string ReceiverPhone = "";
        public string ReceiverAddress = "";
        public string SenderName = "";
        public string SenderPhone = "";
        public string SenderAddress = "";
        /// <summary>
        /// 0 means uncertain and 4 canceled, as the properties below read it; other values get no
        /// meaning here.
        /// </summary>
        public int Status;
        public string StatusText = "";
        public string LabelPath = "";
        public int LabelPrintCount;
        public int LabelReprintCount;
        public string ErrorMessage = "";
        public string CancelReason = "";
        public string CreatedAt = "";
        /// <summary>
        /// A missing status parses as 0, so such a shipment counts as uncertain and cannot be
        /// printed.
        /// </summary>
        public bool IsUncertain => Status == 0;
        public bool IsCanceled => Status == 4;
        public bool HasWaybill => !string.IsNullOrWhiteSpace(WaybillNo);
        /// <summary>
        /// Printing needs a non-blank waybill number and a status other than 0 or 4; e.g. status 2
        /// with waybill "W1" gives true, while status 4 gives false.
        /// </summary>
        public bool CanPrint => !IsCanceled && !IsUncertain && HasWaybill;
        /// <summary>
        /// A null token yields an empty shipment whose PackageCount is 1.
        /// </summary>
        public static ExpressShipment FromJson(JToken t)
        {
            var s = new ExpressShipment();
            if (t == null) return s;
            s.Id = ApiHelper.SafeGetInt(t["id"], 0);
            s.OrderId = ApiHelper.SafeGetInt(t["orderId"], 0);
            s.DocumentNo = t["documentNo"]?.ToString() ?? "";
            s.StoreName = t["storeName"]?.ToString() ?? "";
            s.CustomerName = t["customerName"]?.ToString() ?? "";
            s.ExpressCompany = t["expressCompany"]?.ToString() ?? "";
            s.ServiceType = t["serviceType"]?.ToString() ?? "";
            s.WaybillNo = t["waybillNo"]?.ToString() ?? "";
            s.FreightPayType = t["freightPayType"]?.ToString() ?? "";
            s.Weight = ApiHelper.SafeGetDouble(t["weight"], 0);
            s.PackageCount = ApiHelper.SafeGetInt(t["packageCount"], 1);
            s.ReceiverName = t["receiverName"]?.ToString() ?? "";
            s.ReceiverPhone = t["receiverPhone"]?.ToString() ?? "";
            // Joins province, city, district and detail with no separator, and missing parts add
            // nothing; e.g. "P", "C", absent, "D" gives "PCD".
            s.ReceiverAddress = (t["receiverProvince"]?.ToString() ?? "") + (t["receiverCity"]?.ToString() ?? "") + (t["receiverDistrict"]?.ToString() ?? "") + (t["receiverDetail"]?.ToString() ?? "");
            s.SenderName = t["senderName"]?.ToString() ?? "";
            s.SenderPhone = t["senderPhone"]?.ToString() ?? "";
            s.SenderAddress = t["senderAddress"]?.ToString() ?? "";
            s.Status = ApiHelper.SafeGetInt(t["status"], 0);
            s.StatusText = t["statusText"]?.ToString() ?? "";
            s.LabelPath = t["labelPath"]?.ToString() ?? "";
            s.LabelPrintCount = ApiHelper.SafeGetInt(t["labelPrintCount"], 0);
            s.LabelReprintCount = ApiHelper.SafeGetInt(t["labelReprintCount"], 0);
            s.ErrorMessage = t["errorMessage"]?.ToString() ?? "";
            s.CancelReason = t["cancelReason"]?.ToString() ?? "";
            s.CreatedAt = t["createdAt"]?.ToString() ?? "";
            return s;
        }
    }

    /// <summary>通用结果</summary>
    public class ExpressResult
    {
        /// <summary>
        /// Config and Shipment stay null unless a caller sets them; Fail leaves both null.
        /// </summary>
        public bool Ok;
        public string Error = "";
        public ExpressConfig Config;
        public ExpressShipment Shipment;
        /// <summary>
        /// A null error becomes an empty string, so callers can show Error without a null check.
        /// </summary>
        public static ExpressResult Fail(string error) => new ExpressResult { Ok = false, Error = error ?? "" };
    }
}
