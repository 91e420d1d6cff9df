/*
 * Reads weight from a serial scale and exposes it through one shared instance. Open sets the port
 * up for the chosen model and, for the two polled models, starts a 500 ms timer that writes a read
 * request. The DataReceived handler appends incoming ASCII to a shared buffer under _lock, and
 * ParseBuffer then picks a parser by _model: STX/ETX frames, LF-terminated lines, or
 * ETX-terminated field responses. Each parser removes what it consumed from the front of the
 * buffer and updates CurrentWeight and IsStable. It raises WeightChanged only when either value
 * differs. Close resets the buffer, the readings and the repeat counter, so Open can be called
 * again to switch port or model.
 */
using System;
using System.Globalization;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace TalraNix.Client.WPF.Services
{
    /// <summary>电子秤服务（支持顶尖OS2协议和大华电子秤）</summary>
    public class ScaleService : IDisposable
    {
        /// <summary>
        /// Lazy creates the single instance on the first read of Instance; its default mode lets
        /// only one thread run the factory.
        /// </summary>
        private static readonly Lazy<ScaleService> _instance = new Lazy<ScaleService>(() => new ScaleService());
        public static ScaleService Instance => _instance.Value;

        /// <summary>
        /// Lets callers check whether the instance exists without creating it as a side effect.
        /// </summary>
        public static bool IsCreated
        {
            get { return _instance.IsValueCreated; }
        }

        private SerialPort _serialPort;
        /// <summary>
        /// Received text not yet consumed by a parser; the receive handler, the parsers and Close
        /// all touch it only inside _lock.
        /// </summary>
        private string _buffer = "";
        private readonly object _lock = new object();
        private bool _disposed = false;
        /// <summary>
        /// Set only for the dahua_acs and dahua_tcs models; its callback runs on a thread-pool
        /// thread, not on the serial event thread.
        /// </summary>
        private Timer _pollTimer;

        /// <summary>
        /// Chooses the port settings, poll request, tare command and parser; any value other than
        /// the two dahua strings takes the STX/ETX path.
        /// </summary>
        private string _model = "dingjian_os2";
        /// <summary>
        /// Last reading on the polled models and how many times in a row it has repeated; the
        /// parsers only accept non-negative values, so -1 never matches and the first reading
        /// starts the count at 1.
        /// </summary>
        private decimal _dahuaLastWeight = -1;
        private int _dahuaSameCount = 0;

        /// <summary>当前重量(kg)</summary>
        public decimal CurrentWeight { get; private set; }

        /// <summary>是否稳定</summary>
        public bool IsStable { get; private set; }

        /// <summary>是否已连接</summary>
        public bool IsConnected => _serialPort != null && _serialPort.IsOpen;

        /// <summary>重量变化事件</summary>
        public event Action<decimal, bool> WeightChanged;

        /// <summary>错误事件</summary>
        public event Action<string> ErrorOccurred;

        /// <summary>
        /// Reports failure by returning false and raising ErrorOccurred rather than throwing; a
        /// null or empty model falls back to dingjian_os2.
        /// </summary>
        public bool Open(string portName, int baudRate = 9600, string model = "dingjian_os2")
        {
            try
            {
                // Releases any earlier port and timer and clears the previous readings before
                // reconfiguring.
                Close();
                _model = string.IsNullOrEmpty(model) ? "dingjian_os2" : model;

                bool isDahua = (_model == "dahua_acs" || _model == "dahua_tcs");
                // dahua_acs runs 7 data bits with odd parity; every other model uses 8 data bits
                // and no parity, with one stop bit in all cases.
                _serialPort = new SerialPort
                {
                    PortName = portName,
                    BaudRate = baudRate,
                    DataBits = _model == "dahua_acs" ? 7 : 8,
                    Parity = _model == "dahua_acs" ? Parity.Odd : Parity.None,
                    StopBits = StopBits.One,
                    ReadTimeout = 500,
                    WriteTimeout = 500
                };

                _serialPort.DataReceived += OnDataReceived;
                _serialPort.Open();

                // 启动定时轮询
                if (isDahua)
                {
                    _dahuaLastWeight = -1;
                    _dahuaSameCount = 0;
                    // 大华秤需主动轮询，每 500ms 发一次读数请求。
                    _pollTimer = new Timer(PollTick, null, 500, 500);
                }

                return true;
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke("打开秤串口失败: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Write errors, e.g. the port closing between the check and the write, are swallowed so
        /// the timer keeps firing.
        /// </summary>
        private void PollTick(object state)
        {
            try
            {
                if (_serialPort != null && _serialPort.IsOpen)
                {
                    // 大华TCS发 "!" + CR 轮询，ACS发 "P" + CRLF
                    _serialPort.Write(_model == "dahua_tcs" ? "!\r" : "P\r\n");
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Can be called repeatedly: each resource is null-checked, failures are ignored, and the
        /// reading state always returns to weight 0, unstable.
        /// </summary>
        public void Close()
        {
            try { _pollTimer?.Dispose(); _pollTimer = null; } catch { }
            try
            {
                if (_serialPort != null && _serialPort.IsOpen)
                {
                    _serialPort.DataReceived -= OnDataReceived;
                    _serialPort.Close();
                }
                _serialPort?.Dispose();
                _serialPort = null;
            }
            catch { }
            // Clearing the buffer keeps bytes from an earlier session from being parsed as the
            // first reading of the next one.
            lock (_lock) { _buffer = ""; }
            CurrentWeight = 0;
            IsStable = false;
            _dahuaLastWeight = -1;
            _dahuaSameCount = 0;
        }

        /// <summary>大华电子秤归零</summary>
        public void Tare()
        {
            // Does nothing when the port is closed, and write errors are swallowed, so the caller
            // gets no result either way.
            try
            {
                if (_serialPort != null && _serialPort.IsOpen && _model != "dahua_tcs")
                {
                    // ACS 发 T + CRLF，其余型号发 T（TCS 不发送）
                    _serialPort.Write(_model == "dahua_acs" ? "T\r\n" : "T");
                }
            }
            catch { }
        }

        /// <summary>
        /// Reads only the bytes already queued and decodes them as ASCII, so any byte above 0x7F
        /// arrives as '?'.
        /// </summary>
        private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (_serialPort == null || !_serialPort.IsOpen) return;

            try
            {
                int bytesToRead = _serialPort.BytesToRead;
                if (bytesToRead <= 0) return;

                byte[] buffer = new byte[bytesToRead];
                _serialPort.Read(buffer, 0, bytesToRead);
                var text = Encoding.ASCII.GetString(buffer);

                lock (_lock)
                {
                    _buffer += text;
                    // Past 200 characters only the newest 100 are kept, e.g. a 230-character
                    // buffer is cut to its last 100, so input without terminators stays bounded.
                    if (_buffer.Length > 200)
                        _buffer = _buffer.Substring(_buffer.Length - 100);
                }

                // Parsing runs after the lock is released; each parser takes its own snapshot of
                // the buffer.
                ParseBuffer();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Default model: frames are STX ... ETX. Every complete frame in the buffer is consumed in
        /// one pass, so the last one decides the reported weight.
        /// </summary>
        private void ParseBuffer()
        {
            if (_model == "dahua_acs") { ParseDahuaBuffer(); return; }
            if (_model == "dahua_tcs") { ParseTcsBuffer(); return; }

            string bufCopy;
            lock (_lock) { bufCopy = _buffer; }
            // STX is 0x02 and ETX 0x03; indices are found in the snapshot bufCopy and applied to
            // _buffer, so both must start with the same text.
            int stxIdx = bufCopy.IndexOf((char)0x02);
            bool anyParsed = false;
            while (stxIdx >= 0)
            {
                var etxIdx = bufCopy.IndexOf((char)0x03, stxIdx + 1);
                if (etxIdx < 0)
                {
                    // With an STX but no ETX yet, anything before the STX is dropped and the
                    // partial frame waits for more data.
                    if (stxIdx > 0)
                        lock (_lock) { _buffer = _buffer.Substring(stxIdx); }
                    return;
                }

                // The frame excludes both markers; STX 'U 01.250kg' ETX yields 'U 01.250kg'.
                var frame = bufCopy.Substring(stxIdx + 1, etxIdx - stxIdx - 1);
                lock (_lock) { _buffer = _buffer.Substring(etxIdx + 1); }
                if (TryParseFrame(frame)) anyParsed = true;

                lock (_lock) { bufCopy = _buffer; }
                stxIdx = bufCopy.IndexOf((char)0x02);
            }

            // Raw parsing is tried only when this pass found no valid frame.
            if (anyParsed) return;

            // Text with no STX framing, at least 8 characters long, is tried as a bare number up
            // to its last line end; a partial line after it stays buffered for the next chunk.
            int eol = bufCopy.LastIndexOfAny(new[] { '\r', '\n' });
            if (bufCopy.Length >= 8 && eol >= 0)
                TryParseRawFormat(bufCopy.Substring(0, eol + 1));
        }

        private void ParseDahuaBuffer()
        {
            // 大华电子秤单行格式："W" + 重量(单位g) + 行尾，按 LF 切行，去掉行尾 CR。
            string bufCopy;
            lock (_lock) { bufCopy = _buffer; }
            int lfIdx;
            // Each pass cuts one LF-terminated line off the front; a trailing partial line stays
            // buffered for the next chunk.
            while ((lfIdx = bufCopy.IndexOf('\n')) >= 0)
            {
                string line = bufCopy.Substring(0, lfIdx).TrimEnd('\r');
                lock (_lock) { _buffer = _buffer.Substring(lfIdx + 1); }
                ParseDahuaLine(line);
                lock (_lock) { bufCopy = _buffer; }
            }
            // Same 200/100 cap as on receive, for data that never contains LF.
            if (bufCopy.Length > 200)
                lock (_lock) { _buffer = _buffer.Substring(_buffer.Length - 100); }
        }

        /// <summary>
        /// Example: 'W001234' gives digits 001234, i.e. 1234 g, reported as 1.234 kg. Lines shorter
        /// than 7 characters, not starting with W or w, or negative are dropped; digit collection
        /// stops at the first non-digit, so a decimal point ends the number.
        /// </summary>
        private void ParseDahuaLine(string line)
        {
            if (string.IsNullOrEmpty(line)) return;
            line = line.Trim();
            if (line.Length < 7) return;
            if (line[0] != 'W' && line[0] != 'w') return;

            string numStr = line.Substring(1);
            if (numStr.Length > 0 && numStr[0] == '-') return; // 负值忽略
            if (numStr.Length > 0 && numStr[0] == '+') numStr = numStr.Substring(1); // 偶见带正号，取数字部分

            string numDigits = "";
            foreach (char c in numStr)
            {
                if (!char.IsDigit(c)) break;
                numDigits += c;
            }
            if (numDigits.Length == 0) return;

            // 大华读数单位是克(g)，除以1000转千克(kg)——CurrentWeight语义是kg
            if (decimal.TryParse(numDigits, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal kg))
            {
                decimal w = kg / 1000m;
                // 2连相同视为稳定（连续发送要区分短暂读数）
                if (w == _dahuaLastWeight)
                    _dahuaSameCount++;
                else
                {
                    _dahuaLastWeight = w;
                    _dahuaSameCount = 1;
                }
                // Readings 1.234 then 1.234 give counts 1 then 2, so only the second reports
                // stable; a different value resets the count to 1 and reports unstable.
                bool stable = _dahuaSameCount >= 2;
                // WeightChanged fires only when the weight or the stable flag differs, so repeated
                // identical stable readings raise nothing.
                bool changed = CurrentWeight != w || IsStable != stable;
                CurrentWeight = w;
                IsStable = stable;
                if (changed)
                    WeightChanged?.Invoke(w, stable);
            }
        }

        private void ParseTcsBuffer()
        {
            // 大华TCS 响应以 ETX 结尾，取 N(净重) 字段，没有则取 G 字段
            string bufCopy;
            lock (_lock) { bufCopy = _buffer; }
            int etxIdx;
            // Each ETX ends one response; everything before it, including any leading control
            // bytes, becomes the frame.
            while ((etxIdx = bufCopy.IndexOf((char)0x03)) >= 0)
            {
                string frame = bufCopy.Substring(0, etxIdx);
                lock (_lock) { _buffer = _buffer.Substring(etxIdx + 1); }
                ParseTcsFrame(frame);
                lock (_lock) { bufCopy = _buffer; }
            }
            if (bufCopy.Length > 200)
                lock (_lock) { _buffer = _buffer.Substring(_buffer.Length - 100); }
        }

        private void ParseTcsFrame(string frame)
        {
            if (string.IsNullOrEmpty(frame)) return;

            // N is preferred; G is used only when no N field yields a number.
            string nStr = ExtractTcsNumber(frame, 'N') ?? ExtractTcsNumber(frame, 'G');
            if (string.IsNullOrEmpty(nStr)) return;

            if (!decimal.TryParse(nStr, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal w))
                return;
            if (w < 0) return;

            // Shares the repeat counter with the line parser, so two equal consecutive values mark
            // a reading stable; the value is used as parsed, with no division by 1000.
            if (w == _dahuaLastWeight)
                _dahuaSameCount++;
            else
            {
                _dahuaLastWeight = w;
                _dahuaSameCount = 1;
            }
            bool stable = _dahuaSameCount >= 2;
            bool changed = CurrentWeight != w || IsStable != stable;
            CurrentWeight = w;
            IsStable = stable;
            if (changed)
                WeightChanged?.Invoke(w, stable);
        }

        /// <summary>
        /// Finds the first occurrence of the field letter, skips whitespace, then collects digits
        /// plus at most one decimal point that follows a digit, stopping at whitespace after the
        /// number or at any other character. 'N   0.850kg' gives '0.850'; a missing letter or no
        /// following digit gives null.
        /// </summary>
        private string ExtractTcsNumber(string frame, char field)
        {
            int idx = frame.IndexOf(field);
            if (idx < 0) return null;
            var sb = new System.Text.StringBuilder();
            bool started = false;
            for (int i = idx + 1; i < frame.Length; i++)
            {
                char c = frame[i];
                if (char.IsDigit(c))
                {
                    sb.Append(c);
                    started = true;
                }
                else if (c == '.' && sb.Length > 0 && sb.ToString().IndexOf('.') < 0)
                {
                    sb.Append(c);
                }
                else if (c == ' ' || c == '\t' || c == '\r' || c == '\n')
                {
                    if (started) break;
                }
                else
                {
                    break;
                }
            }
            return started ? sb.ToString() : null;
        }

        /// <summary>
        /// Frames shorter than 4 characters are rejected. The first character is the stability
        /// flag: '?', 'U' or 'u' mean unstable, anything else stable. Example: 'U 01.250kg' skips
        /// 'U' and the space, collects '01.250', stops at 'k' and reports 1.250, unstable.
        /// </summary>
        private bool TryParseFrame(string frame)
        {
            if (string.IsNullOrEmpty(frame) || frame.Length < 4) return false;

            try
            {
                var sb = new StringBuilder();
                bool hasNonZeroDigit = false;
                bool hasDot = false;

                foreach (char c in frame)
                {
                    // Signs are kept only before the first digit; a sign after a digit ends the
                    // number.
                    if (c == '-' || c == '+')
                    {
                        if (hasNonZeroDigit) break;
                        sb.Append(c);
                    }
                    else if (char.IsDigit(c))
                    {
                        sb.Append(c);
                        // Set by any digit, zero included, so '0.000' still counts as a reading.
                        hasNonZeroDigit = true;
                    }
                    else if (c == '.' && !hasDot)
                    {
                        sb.Append(c);
                        hasDot = true;
                    }
                    else if (hasNonZeroDigit)
                        break;
                }

                if (!hasNonZeroDigit) return false;

                // A leading plus is trimmed and any minus rejects the frame, so this path reports
                // no negative weight.
                var numStr = sb.ToString().TrimStart('+', ' ');
                if (numStr.StartsWith("-")) return false;

                if (decimal.TryParse(numStr, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal weight))
                {
                    bool isNormalStable = true;
                    if (frame.Length > 0)
                    {
                        char stabilityChar = frame[0];
                        isNormalStable = stabilityChar != '?' && stabilityChar != 'U' && stabilityChar != 'u';
                    }

                    bool changed = CurrentWeight != weight || IsStable != isNormalStable;
                    CurrentWeight = weight;
                    IsStable = isNormalStable;
                    if (changed)
                        WeightChanged?.Invoke(weight, isNormalStable);
                    // True tells ParseBuffer that a framed reading was found in this pass.
                    return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Example: ' 12.345\r\n' becomes '12.345' and is reported as 12.345, always as stable. The
        /// first run of digits and dots, optionally led by a sign, is taken; a negative result is
        /// dropped.
        /// </summary>
        private void TryParseRawFormat(string data)
        {
            try
            {
                var cleaned = data.Replace("\r", " ").Replace("\n", " ").Trim();
                if (string.IsNullOrEmpty(cleaned)) return;

                int numStart = -1, numEnd = -1;
                for (int i = 0; i < cleaned.Length; i++)
                {
                    if (char.IsDigit(cleaned[i]) || (cleaned[i] == '.' && numStart >= 0))
                    {
                        if (numStart < 0) numStart = i;
                        numEnd = i;
                    }
                    else if (cleaned[i] == '-' || cleaned[i] == '+')
                    {
                        if (numStart < 0) numStart = i;
                    }
                    else if (numStart >= 0)
                        break;
                }

                if (numStart < 0 || numEnd < 0) return;

                var numStr = cleaned.Substring(numStart, numEnd - numStart + 1);
                if (decimal.TryParse(numStr, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal weight))
                {
                    if (weight < 0) return;
                    bool changed = CurrentWeight != weight;
                    CurrentWeight = weight;
                    IsStable = true;
                    if (changed)
                        WeightChanged?.Invoke(weight, true);
                    // On success the parsed text is dropped so it is not parsed again.
                    lock (_lock) { _buffer = _buffer.Length > data.Length ? _buffer.Substring(data.Length) : ""; }
                }
            }
            catch { }
        }

        /// <summary>获取可用串口列表</summary>
        public static string[] GetAvailablePorts()
        {
            return SerialPort.GetPortNames();
        }

        public void Dispose()
        {
            // The flag only stops Dispose from repeating Close; Open does not check it, so the
            // instance can still be reopened.
            if (!_disposed)
            {
                _disposed = true;
                Close();
            }
        }
    }
}
