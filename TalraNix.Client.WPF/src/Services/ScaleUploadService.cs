/*
 * Writes product records into a scale over either a TCP socket or a serial port, one record per
 * Send call. OpenTcp or OpenSerial first closes any previous connection and then stores the new
 * one. Send builds a fixed-layout ASCII frame with BuildDahuaFrame, then under _lock discards
 * pending input, writes the frame and waits for an ETX byte as the acknowledgement. ScalePluItem
 * holds the values the frame is built from.
 */
using System;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;

namespace TalraNix.Client.WPF.Services
{
    /// <summary>
    /// 电子秤「上传商品」：按秤厂口令协议把品项写进秤。
    /// </summary>
    public class ScaleUploadService : IDisposable
    {
        // 发送与读响应不能同时进行（网口连接无跨线程保证),用锁串行化
        private readonly object _lock = new object();

        /// <summary>
        /// At most one of the TCP or serial connections is held at a time, because both open
        /// methods call Close first.
        /// </summary>
        private TcpClient _tcp;
        private NetworkStream _tcpStream;
        private SerialPort _serial;

        /// <summary>连接结果/进度输出（逐行，给界面日志）</summary>
        public event Action<string> Log;

        /// <summary>
        /// TcpClient.Connected reflects the socket state as of its last I/O, so a dropped link can
        /// still read as open until a write fails.
        /// </summary>
        public bool IsOpen
        {
            get
            {
                if (_tcp != null && _tcp.Connected) return true;
                if (_serial != null && _serial.IsOpen) return true;
                return false;
            }
        }

        /// <summary>网口连接</summary>
        public void OpenTcp(string ip, int port, int timeoutMs = 3000)
        {
            Close();
            var client = new TcpClient();
            // BeginConnect with WaitOne bounds the connect time; on timeout the pending client is
            // closed and an exception is thrown, while a refused connection surfaces from
            // EndConnect.
            var ar = client.BeginConnect(ip, port, null, null);
            if (!ar.AsyncWaitHandle.WaitOne(timeoutMs))
            {
                try { client.Close(); } catch { }
                throw new Exception("连接超时：" + ip + ":" + port + "（检查秤的 IP/端口，以及是否和电脑在同一网段）");
            }
            client.EndConnect(ar);
            _tcp = client;
            _tcpStream = client.GetStream();
            // The stream timeouts reuse the connect timeout and also bound each single-byte read
            // in WaitAck.
            _tcpStream.ReadTimeout = timeoutMs;
            _tcpStream.WriteTimeout = timeoutMs;
            Emit("已连接网口秤 " + ip + ":" + port);
        }

        /// <summary>
        /// 串口连接（8 数据位，无校验，1 停止位）。
        /// </summary>
        public void OpenSerial(string portName, int baudRate, int timeoutMs = 3000)
        {
            // Opening a busy or missing port throws to the caller; nothing is stored until Open
            // succeeds.
            Close();
            var sp = new SerialPort
            {
                PortName = portName,
                BaudRate = baudRate,
                DataBits = 8,
                Parity = Parity.None,
                StopBits = StopBits.One,
                ReadTimeout = timeoutMs,
                WriteTimeout = timeoutMs
            };
            sp.Open();
            _serial = sp;
            Emit("已连接串口秤 " + portName + " @" + baudRate);
        }

        /// <summary>
        /// Each step has its own try so one failure does not skip the rest; the fields are cleared
        /// last so IsOpen reports false afterwards.
        /// </summary>
        public void Close()
        {
            try { if (_tcpStream != null) _tcpStream.Close(); } catch { }
            try { if (_tcp != null) _tcp.Close(); } catch { }
            try { if (_serial != null && _serial.IsOpen) _serial.Close(); } catch { }
            try { if (_serial != null) _serial.Dispose(); } catch { }
            _tcpStream = null;
            _tcp = null;
            _serial = null;
        }

        /// <summary>
        /// 上传一件商品。返回秤是否回 ACK(<c>&lt;ETX&gt;</c>)确认接收。
        /// 未用到的字段填 0。
        /// </summary>
        public bool Send(ScalePluItem item, int timeoutMs = 3000)
        {
            // Throws when nothing is connected; a false return only means no ETX arrived in time.
            if (!IsOpen) throw new Exception("秤未连接");
            string frame = BuildDahuaFrame(item);
            byte[] bytes = Encoding.ASCII.GetBytes(frame);
            lock (_lock)
            {
                // Leftover bytes are discarded first so an earlier ETX is not mistaken for this
                // frame's acknowledgement.
                DrainInput();
                if (_tcpStream != null)
                {
                    _tcpStream.Write(bytes, 0, bytes.Length);
                    _tcpStream.Flush();
                }
                else
                {
                    _serial.Write(bytes, 0, bytes.Length);
                }
                return WaitAck(timeoutMs);
            }
        }

        /// <summary>等到一个 0x03；读超时、IO 错误或整体超时返回 false。</summary>
        private bool WaitAck(int timeoutMs)
        {
            // Reads one byte at a time and ignores everything but 0x03. A single blocking read can
            // take the whole stream timeout, and the first timeout ends the wait. NetworkStream
            // reports its timeout as an IOException, so both exception types return false; a
            // zero-byte read just loops until the deadline.
            DateTime deadline = DateTime.Now.AddMilliseconds(timeoutMs);
            byte[] buf = new byte[1];
            while (DateTime.Now < deadline)
            {
                try
                {
                    int n = _tcpStream != null ? _tcpStream.Read(buf, 0, 1) : _serial.Read(buf, 0, 1);
                    if (n <= 0) continue;
                    if (buf[0] == 0x03) return true;
                }
                catch (TimeoutException)
                {
                    return false;
                }
                catch (System.IO.IOException)
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>丢掉秤主动发来的残留数据</summary>
        private void DrainInput()
        {
            try
            {
                // Reads in 256-byte chunks until the socket reports nothing pending; for serial,
                // only what is already queued is read, in one call.
                if (_tcpStream != null && _tcpStream.DataAvailable)
                {
                    byte[] junk = new byte[256];
                    while (_tcpStream.DataAvailable)
                        _tcpStream.Read(junk, 0, junk.Length);
                }
                else if (_serial != null && _serial.BytesToRead > 0)
                {
                    _serial.Read(new byte[_serial.BytesToRead], 0, _serial.BytesToRead);
                }
            }
            catch { }
        }

        /// <summary>构建大华写商品指令</summary>
        public static string BuildDahuaFrame(ScalePluItem item)
        {
            // Example: PLU 12, code 1234567, price 12.50, weigh mode give '!0V0012A1234567', then
            // '001250' and '0'; 'B' closes a fixed 82-character block, followed by the encoded
            // name, 'CDE' and CRLF.
            var sb = new StringBuilder();
            sb.Append("!0V");                                       // 命令头
            sb.Append(Digits(item.Plu, 4));                          // PLU
            sb.Append('A');
            sb.Append(Digits(item.Code, 7));                         // 条码
            // Math.Round on a decimal rounds half to even, so a price of 0.125 gives 12, not 13.
            sb.Append(Digits((int)Math.Round(item.Price * 100), 6)); // 价格：元 → 分
            sb.Append(item.WeighMode ? '0' : '1');                   // 单位  0 称重 / 1 计数
            sb.Append("000000");                                     // 保留
            sb.Append(Digits(item.ValidityDays, 3));                 // 保质天数
            sb.Append(Digits(item.StoreNo, 2));                      // 柜台号
            sb.Append(new string('0', 15));                          // 保留
            sb.Append(Digits((int)Math.Round(item.TareGram), 2));    // 皮重（克）
            sb.Append(new string('0', 31));                         // 保留
            sb.Append('B');
            sb.Append(ToQuWeiMa(item.Name));                         // 品名（GB2312 区位码对）
            sb.Append("CDE");
            sb.Append("\r\n");
            return sb.ToString();
        }

        /// <summary>
        /// Clamps negatives to 0 and keeps only the rightmost digits when too long: Digits(7, 4) is
        /// '0007', Digits(123456, 4) is '3456'.
        /// </summary>
        private static string Digits(long value, int width)
        {
            if (value < 0) value = 0;
            string s = value.ToString();
            if (s.Length > width) s = s.Substring(s.Length - width);
            return s.PadLeft(width, '0');
        }

        /// <summary>
        /// 把中文按秤的区位码格式编码：GB2312 各字节减 0xA0，区、位各 2 位十进制，无分隔符。
        /// 非中文字符忽略。
        /// </summary>
        public static string ToQuWeiMa(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";

            Encoding gb2312;
            try
            {
                // If the runtime cannot supply GB2312, the whole name is encoded as empty.
                gb2312 = Encoding.GetEncoding("GB2312");
            }
            catch
            {
                return "";
            }

            var sb = new StringBuilder();
            // Example: a character whose GB2312 bytes are 0xB0 0xA1 gives 16 and 1, written
            // '1601'. ASCII characters, characters not encoded as two bytes, and pairs with a zero
            // or negative part are skipped.
            foreach (char c in text.Trim())
            {
                if (c < 128) continue;
                byte[] bytes = gb2312.GetBytes(c.ToString());
                if (bytes.Length != 2) continue;
                int qu = bytes[0] - 0xA0;
                int wei = bytes[1] - 0xA0;
                if (qu > 0 && wei > 0)
                {
                    sb.Append(qu.ToString("00"));
                    sb.Append(wei.ToString("00"));
                }
            }
            return sb.ToString();
        }

        private void Emit(string line)
        {
            // The handler is copied to a local first, so an unsubscribe on another thread between
            // the check and the call cannot leave it null.
            var h = Log;
            if (h != null) h(line);
        }

        public void Dispose()
        {
            Close();
        }
    }

    /// <summary>一件上传到电子秤的商品</summary>
    public class ScalePluItem
    {
        public int Plu;                 // 1~9999
        public long Code;               // 商品代码
        public decimal Price;           // 单价（元）
        public double TareGram;         // 皮重（克）
        public string Name = "";        // 商品名（中文，编码成区位码）
        public bool WeighMode = true;	// true 称重 / false 计数
        public int ValidityDays = 30;   // 保质天数
        public int StoreNo = 1;         // 柜台号
    }
}
