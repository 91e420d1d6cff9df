/*
 * Wraps the server's express-shipping endpoints, keeps per-device label printer settings, and
 * prints label images. Every ExpressClient call reads a JSON envelope of "success", "error" and
 * "data". When "success" is not true, most reads throw InvalidOperationException, writes return
 * ExpressResult.Fail, and the batch summary lookup returns an empty map. ExpressLabelPrintConfig
 * stores the printer name, paper size and copy count in a JSON file beside the executable, and
 * ExpressLabelPrintService reloads it on every print. A full print runs in this order: fetch the
 * label PNG with GetLabelBytesAsync, print it with Print, record the "task" stage, then, once
 * paper output is confirmed, record the "paper" stage.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Net.Http;
using System.Printing;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Shared.Config;

namespace TalraNix.Client.WPF.Services
{
    /// <summary>
    /// 快递客户端能力：读写配置、下单、打印记录、取消、拉取面单图
    /// </summary>
    public static class ExpressClient
    {
        // ── 配置 ────────────────────────────────────────────
        public static async Task<ExpressConfig> GetConfigAsync()
        {
            // Uses a 10-second timeout. The server's "error" text becomes the exception message,
            // with a fixed fallback when it is absent.
            var json = await ApiHelper.GetAsync("/api/express/config", timeoutMs: 10000);
            var root = JObject.Parse(json);
            // A missing "success" field gives null, and null counts as failure the same as false.
            if (root["success"]?.Value<bool>() != true)
                throw new InvalidOperationException(root["error"]?.ToString() ?? "读取快递配置失败");
            return ExpressConfig.FromJson(root["data"]);
        }

        /// <summary>
        /// The key comes from the separate argument, not from cfg, and null is sent as an empty
        /// string.
        /// </summary>
        public static async Task<ExpressResult> SaveConfigAsync(ExpressConfig cfg, string apiKey)
        {
            var payload = new JObject
            {
                ["enabled"] = cfg.Enabled,
                ["provider"] = cfg.Provider,
                ["expressCompany"] = cfg.ExpressCompany,
                ["customerCode"] = cfg.CustomerCode,
                ["apiKey"] = apiKey ?? "",
                ["templateId"] = cfg.TemplateId,
                ["paperWidthMm"] = cfg.PaperWidthMm,
                ["paperHeightMm"] = cfg.PaperHeightMm,
                ["sendBy"] = cfg.SendBy,
                ["mockFail"] = cfg.MockFail,
            };
            var json = await ApiHelper.PostAsync("/api/express/config", payload.ToString(Formatting.None));
            var root = JObject.Parse(json);
            if (root["success"]?.Value<bool>() != true)
                return ExpressResult.Fail(root["error"]?.ToString() ?? "保存快递配置失败");
            // The returned config is rebuilt from the server's "data", so the caller sees what the
            // server saved rather than what it sent.
            return new ExpressResult { Ok = true, Config = ExpressConfig.FromJson(root["data"]) };
        }

        // ── 门店寄件人 ──────────────────────────────────────
        public static async Task<JObject> GetStoreProfileAsync(int storeId)
        {
            var json = await ApiHelper.GetAsync("/api/express/store-profile?storeId=" + storeId, timeoutMs: 10000);
            var root = JObject.Parse(json);
            if (root["success"]?.Value<bool>() != true)
                throw new InvalidOperationException(root["error"]?.ToString() ?? "读取门店寄件人失败");
            // A missing or non-object "data" gives an empty JObject instead of null, so callers
            // can index it directly.
            return root["data"] as JObject ?? new JObject();
        }

        /// <summary>
        /// The payload is posted unchanged, and success returns no data.
        /// </summary>
        public static async Task<ExpressResult> SaveStoreProfileAsync(JObject payload)
        {
            var json = await ApiHelper.PostAsync("/api/express/store-profile", payload.ToString(Formatting.None));
            var root = JObject.Parse(json);
            if (root["success"]?.Value<bool>() != true)
                return ExpressResult.Fail(root["error"]?.ToString() ?? "保存门店寄件人失败");
            return new ExpressResult { Ok = true };
        }

        // ── 单据信息 ────────────────────────────────────────
        public static async Task<JObject> GetOrderContextAsync(int orderId)
        {
            var json = await ApiHelper.GetAsync("/api/express/order-context?orderId=" + orderId, timeoutMs: 10000);
            var root = JObject.Parse(json);
            if (root["success"]?.Value<bool>() != true)
                throw new InvalidOperationException(root["error"]?.ToString() ?? "读取单据信息失败");
            // As with the store profile, a missing "data" object gives an empty JObject.
            return root["data"] as JObject ?? new JObject();
        }

        // ── 快递记录 ────────────────────────────────────────
        public static async Task<List<ExpressShipment>> GetShipmentsAsync(int orderId, string keyword = "", int storeId = 0)
        {
            // Only filters that are set go into the query: ids only when positive, keyword trimmed
            // and URL-escaped. Example: orderId 0, storeId 3, keyword " SF12 " gives
            // "/api/express/shipments?storeId=3&keyword=SF12".
            var qs = new List<string>();
            if (orderId > 0) qs.Add("orderId=" + orderId);
            if (storeId > 0) qs.Add("storeId=" + storeId);
            if (!string.IsNullOrWhiteSpace(keyword)) qs.Add("keyword=" + Uri.EscapeDataString(keyword.Trim()));
            var url = "/api/express/shipments" + (qs.Count > 0 ? "?" + string.Join("&", qs) : "");
            var json = await ApiHelper.GetAsync(url, timeoutMs: 10000);
            var root = JObject.Parse(json);
            if (root["success"]?.Value<bool>() != true)
                throw new InvalidOperationException(root["error"]?.ToString() ?? "读取快递记录失败");
            var list = new List<ExpressShipment>();
            // A missing or non-array "data" gives an empty list rather than an error.
            if (root["data"] is JArray arr)
                foreach (var item in arr) list.Add(ExpressShipment.FromJson(item));
            return list;
        }

        /// <summary>
        /// 批量获取订单的快递发货概要
        /// 一次请求，不循环；返回 orderId → 概要（无记录不含在字典里）
        /// </summary>
        public static async Task<Dictionary<int, JObject>> GetShipmentSummariesAsync(IEnumerable<int> orderIds)
        {
            // Maps orderId to that order's summary object. Orders the server returns nothing for
            // are simply absent.
            var map = new Dictionary<int, JObject>();
            var ids = new List<int>();
            foreach (var id in orderIds)
            {
                // Non-positive ids are dropped. If none remain, no request is made and the empty
                // map is returned.
                if (id > 0) ids.Add(id);
            }
            if (ids.Count == 0) return map;

            // All ids go in one comma-joined parameter, so ids 5, 0, 9 become "orderIds=5,9".
            var json = await ApiHelper.GetAsync("/api/express/shipments?orderIds=" + string.Join(",", ids), timeoutMs: 10000);
            var root = JObject.Parse(json);
            // Unlike the other reads, a failed response is not thrown. It just leaves the map
            // empty.
            if (root["success"]?.Value<bool>() == true && root["data"] is JArray arr)
            {
                foreach (var item in arr)
                {
                    var oid = ApiHelper.SafeGetInt(item["orderId"]);
                    // Items without a positive orderId, or that are not objects, are skipped. If
                    // an orderId repeats, the later item replaces the earlier one.
                    if (oid > 0 && item is JObject o) map[oid] = o;
                }
            }
            return map;
        }

        /// <summary>下单（orderId 可为 0 表示手工建单）</summary>
        public static async Task<ExpressResult> CreateShipmentAsync(JObject payload)
        {
            var json = await ApiHelper.PostAsync("/api/express/shipments", payload.ToString(Formatting.None));
            var root = JObject.Parse(json);
            // The shipment is parsed before the success check so that a failed call can still hand
            // back a record the server created.
            var ship = ExpressShipment.FromJson(root["data"]);
            if (root["success"]?.Value<bool>() != true)
            {
                var failed = ExpressResult.Fail(root["error"]?.ToString() ?? "快递下单失败");
                // A failure carries the shipment only when it has a positive Id, that is, when the
                // server returned a saved record.
                if (ship.Id > 0) failed.Shipment = ship;
                return failed;
            }
            return new ExpressResult { Ok = true, Shipment = ship };
        }

        /// <summary>
        /// This file uses two stage values, "task" and "paper". The body is {"stage":...,
        /// "isReprint":...}.
        /// </summary>
        public static async Task<ExpressResult> MarkPrintAsync(int id, string stage, bool isReprint)
        {
            var payload = JsonConvert.SerializeObject(new { stage, isReprint });
            var json = await ApiHelper.PostAsync("/api/express/shipments/" + id + "/print", payload);
            var root = JObject.Parse(json);
            if (root["success"]?.Value<bool>() != true)
                return ExpressResult.Fail(root["error"]?.ToString() ?? "记录打印状态失败");
            return new ExpressResult { Ok = true };
        }

        public static async Task<ExpressResult> CancelAsync(int id, string reason)
        {
            var payload = JsonConvert.SerializeObject(new { reason });
            var json = await ApiHelper.PostAsync("/api/express/shipments/" + id + "/cancel", payload);
            var root = JObject.Parse(json);
            if (root["success"]?.Value<bool>() != true)
                return ExpressResult.Fail(root["error"]?.ToString() ?? "取消快递单失败");
            return new ExpressResult { Ok = true };
        }

        /// <summary>
        /// 拉取面单图；返回 PNG 字节。
        /// 面单图由接口返回 base64，不依赖 url 字段。
        /// </summary>
        public static async Task<byte[]> GetLabelBytesAsync(int id)
        {
            // Asks for format=base64, so the image arrives inside "data.base64".
            var json = await ApiHelper.GetAsync("/api/express/shipments/" + id + "/label?format=base64", timeoutMs: 10000);
            var root = JObject.Parse(json);
            if (root["success"]?.Value<bool>() != true)
                throw new InvalidOperationException(root["error"]?.ToString() ?? "读取面单失败");
            var b64 = root["data"]?["base64"]?.ToString() ?? "";
            // A missing or empty base64 field throws here rather than returning an empty array.
            // Malformed base64 makes Convert.FromBase64String throw FormatException.
            if (string.IsNullOrEmpty(b64)) throw new InvalidOperationException("面单内容为空");
            return Convert.FromBase64String(b64);
        }
    }

    /// <summary>快递面单打印配置（按设备）</summary>
    public class ExpressLabelPrintConfig
    {
        /// <summary>
        /// The name is resolved against the application base directory by PathOf, so each install
        /// keeps its own settings.
        /// </summary>
        public const string ConfigFileName = "express_label_print_config.json";

        /// <summary>打印机名；为空则打印时弹框选择</summary>
        public string PrinterName = "";
        /// <summary>纸张宽（mm）。菜鸟标准 100×180</summary>
        public int PaperWidthMm = 100;
        /// <summary>纸张高（mm）。菜鸟标准 100×180</summary>
        public int PaperHeightMm = 180;
        /// <summary>打印份数</summary>
        public int Copies = 1;

        private static string PathOf(string fileName)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
        }

        /// <summary>
        /// Starts from defaults and returns them when the file is missing. Any read or parse error
        /// is swallowed, and fields already assigned before the error keep their loaded values.
        /// </summary>
        public static ExpressLabelPrintConfig Load()
        {
            var def = new ExpressLabelPrintConfig();
            try
            {
                var p = PathOf(ConfigFileName);
                if (!File.Exists(p)) return def;
                var j = JObject.Parse(File.ReadAllText(p));
                def.PrinterName = j["printerName"]?.ToString() ?? "";
                // Missing fields fall back to defaults before Normalize. Allowed ranges are width
                // 60–300 mm, height 80–500 mm, copies 1–20.
                def.PaperWidthMm = Normalize(j["paperWidthMm"]?.Value<int?>() ?? 100, 60, 300, 100);
                def.PaperHeightMm = Normalize(j["paperHeightMm"]?.Value<int?>() ?? 180, 80, 500, 180);
                def.Copies = Normalize(j["copies"]?.Value<int?>() ?? 1, 1, 20, 1);
            }
            catch { }
            return def;
        }

        /// <summary>
        /// Writes all four fields. Write errors are swallowed, so the caller gets no sign of
        /// failure.
        /// </summary>
        public void Save()
        {
            try
            {
                var j = new JObject
                {
                    ["printerName"] = PrinterName ?? "",
                    ["paperWidthMm"] = PaperWidthMm,
                    ["paperHeightMm"] = PaperHeightMm,
                    ["copies"] = Copies,
                };
                File.WriteAllText(PathOf(ConfigFileName), j.ToString());
            }
            catch { }
        }

        /// <summary>
        /// Non-positive values become the default, values below min become min, and values above
        /// max become max. Example for width: 0 gives 100, 40 gives 60, 350 gives 300, and 120
        /// stays 120.
        /// </summary>
        private static int Normalize(int v, int min, int max, int def)
        {
            if (v <= 0) return def;
            if (v < min) return min;
            return v > max ? max : v;
        }
    }

    /// <summary>
    /// 快递面单打印 + 出纸记录
    /// 只走 System.Drawing.Printing：面单是 PNG 图片，不做 WPF 排版
    /// </summary>
    public static class ExpressLabelPrintService
    {
        /// <summary>mm → 1/100 inch（PaperSize 单位）</summary>
        private static int MmToHundredthInch(int mm)
        {
            // Example: 100 mm gives 10000/25.4 = 393.7, rounded to 394. 180 mm gives 708.66,
            // rounded to 709.
            return (int)Math.Round(mm * 100.0 / 25.4);
        }

        public static System.Collections.Generic.List<string> EnumeratePrinters()
        {
            return DocPrintService.EnumeratePrinters();
        }

        /// <summary>
        /// 打印面单 PNG（按配置的打印机与纸张尺寸打印）
        /// </summary>
        public static bool Print(byte[] pngBytes, string waybillNo, out string error)
        {
            // error stays empty on success and is filled on every false return.
            error = "";
            if (pngBytes == null || pngBytes.Length == 0)
            {
                error = "面单图片为空，无法打印";
                return false;
            }

            // Reloaded on each call, so changes to printer settings apply to the next print
            // without a restart.
            var cfg = ExpressLabelPrintConfig.Load();
            try
            {
                // The image must live until the printing loop ends, because the PrintPage handler
                // draws it. That is why all three using blocks enclose the Print calls.
                using (var ms = new MemoryStream(pngBytes))
                using (var img = System.Drawing.Image.FromStream(ms))
                using (var pd = new PrintDocument())
                {
                    pd.DocumentName = "电子面单 " + (string.IsNullOrWhiteSpace(waybillNo) ? "" : waybillNo);
                    // With false, drawing coordinates are based on the printable area rather than
                    // on the page margins.
                    pd.OriginAtMargins = false;

                    // 打印机：配置里选的优先，没有就弹系统对话框让选（不悄悄盲选）
                    if (!string.IsNullOrWhiteSpace(cfg.PrinterName))
                    {
                        // A configured printer that cannot be set stops the print with a message
                        // pointing to the settings. It does not fall back to the dialog.
                        try { pd.PrinterSettings.PrinterName = cfg.PrinterName; }
                        catch
                        {
                            error = "找不到面单打印机「" + cfg.PrinterName + "」，请在快递设置里重新选择";
                            return false;
                        }
                    }
                    else
                    {
                        // With no configured printer the user picks one in the WPF dialog.
                        // Cancelling returns false, and the chosen printer is not saved to the
                        // config.
                        var picked = PickPrinter();
                        if (picked == null)
                        {
                            error = "已取消打印";
                            return false;
                        }
                        // A failure to set the picked name is ignored, and printing continues with
                        // the document's current printer.
                        try { pd.PrinterSettings.PrinterName = picked; } catch { }
                    }

                    // 纸张：按毫米设置，零边距，竖向
                    try
                    {
                        // If the custom size or margins cannot be applied, the error is ignored
                        // and the printer's default page settings stay.
                        var sz = new PaperSize("电子面单", MmToHundredthInch(cfg.PaperWidthMm), MmToHundredthInch(cfg.PaperHeightMm));
                        pd.DefaultPageSettings.PaperSize = sz;
                        pd.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
                        pd.DefaultPageSettings.Landscape = false;
                    }
                    catch { }

                    pd.PrintPage += (s, e) =>
                    {
                        // 按 MarginBounds 等比放大/缩小至铺满可打印区域；竖排面单不随意旋转
                        var b = e.MarginBounds;
                        // Falls back to the full page when the margin rectangle is empty.
                        if (b.Width <= 0 || b.Height <= 0) b = e.PageBounds;

                        // The smaller ratio makes the whole label fit with its aspect kept, then
                        // it is centred. Example: bounds 394×709 and image 800×1440 give ratios
                        // 0.4925 and 0.4924. Scale 0.4924 gives 394×709 with about 0.05 horizontal
                        // offset.
                        var scale = Math.Min((double)b.Width / img.Width, (double)b.Height / img.Height);
                        var w = img.Width * scale;
                        var h = img.Height * scale;
                        var x = b.Left + (b.Width - w) / 2;
                        var y = b.Top + (b.Height - h) / 2;

                        e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        e.Graphics.DrawImage(img, new System.Drawing.RectangleF((float)x, (float)y, (float)w, (float)h));
                        // Each Print call produces a single page.
                        e.HasMorePages = false;
                    };

                    // 按份数逐份打印
                    int copies = Math.Max(1, Math.Min(20, cfg.Copies));
                    // Copies are clamped again to 1–20, and each copy is its own Print call and so
                    // its own print job.
                    for (int i = 0; i < copies; i++)
                        pd.Print();
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including failure to decode the image, becomes an error message
                // instead of propagating.
                error = "打印失败：" + ex.Message;
                return false;
            }
        }

        /// <summary>弹系统打印机选择框（供用户选打印机，不自动处理纸张）</summary>
        private static string PickPrinter()
        {
            // Returns null on cancel and on any error, and the caller treats both as a cancelled
            // print.
            try
            {
                var dlg = new PrintDialog();
                if (dlg.ShowDialog() != true) return null;
                // The selected queue's name is used as the System.Drawing printer name.
                try { return dlg.PrintQueue.Name; }
                catch { return null; }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 打印并记录「打印任务」，确认后记录「出纸」。
        /// confirmPaper：可选回调，弹窗/人工确认出纸已切完；返回 false 表示跳过出纸记录
        /// </summary>
        public static async Task<ExpressResult> PrintAndRecordAsync(int shipmentId, string waybillNo, bool isReprint, Func<bool, bool> confirmPaper)
        {
            // Each step must succeed before the next. A failed fetch or print records nothing, and
            // a failed "task" record skips the "paper" record.
            try
            {
                var png = await ExpressClient.GetLabelBytesAsync(shipmentId);
                // Guards an empty label before printing. Exceptions from fetching are caught
                // below.
                if (png == null || png.Length == 0) return ExpressResult.Fail("面单还没有生成");

                string err;
                if (!Print(png, waybillNo, out err))
                    return ExpressResult.Fail(err);

                // 打印任务记录
                var r1 = await ExpressClient.MarkPrintAsync(shipmentId, "task", isReprint);
                // The label has already gone to the printer at this point, so the message says
                // printing was sent even though recording failed.
                if (!r1.Ok)
                    return ExpressResult.Fail("面单已发送打印，但记录打印状态失败：" + r1.Error);

                // 出纸确认（true = 出纸已切完）
                if (confirmPaper == null || confirmPaper(true))
                {
                    // Runs when no callback is given or the callback returns true. A callback
                    // returning false skips this record and the method still returns Ok.
                    var r2 = await ExpressClient.MarkPrintAsync(shipmentId, "paper", isReprint);
                    if (!r2.Ok)
                        return ExpressResult.Fail("面单已打印，但记录出纸状态失败：" + r2.Error);
                }
                return new ExpressResult { Ok = true };
            }
            catch (Exception ex)
            {
                // Exceptions from fetching, such as a server error or bad base64, become a failed
                // result.
                return ExpressResult.Fail(ex.Message);
            }
        }

        /// <summary>
        /// Decodes with System.Drawing, re-encodes as PNG, and loads the result into a WPF
        /// BitmapImage. Returns null for empty input or any failure.
        /// </summary>
        public static BitmapSource LoadPreview(byte[] pngBytes)
        {
            if (pngBytes == null || pngBytes.Length == 0) return null;
            try
            {
                using (var ms = new MemoryStream(pngBytes))
                {
                    var img = System.Drawing.Image.FromStream(ms);
                    var src = new BitmapImage();
                    using (var mss = new MemoryStream())
                    {
                        img.Save(mss, System.Drawing.Imaging.ImageFormat.Png);
                        mss.Position = 0;
                        src.BeginInit();
                        // OnLoad reads the whole stream during EndInit, so the stream can be
                        // disposed when the using block ends.
                        src.CacheOption = BitmapCacheOption.OnLoad;
                        src.StreamSource = mss;
                        src.EndInit();
                        // Freezing makes the bitmap read-only and usable from threads other than
                        // the one that created it.
                        src.Freeze();
                    }
                    return src;
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
