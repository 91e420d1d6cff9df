/*
 * Tests client services that need no WPF: receipt layout, menu permissions, search settings, print
 * config files, scale upload over TCP and scale weight parsing. HTTP-backed services are driven by
 * FakeBackend. It starts an HttpListener on a free loopback port, points ConnectionConfig's
 * ServerUrl at it while it lives, records each request and answers through a caller-supplied
 * function. Tests that change static state reset it in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using Xunit;

namespace TalraNix.Tests
{
    // 客户端服务层的作业（只用不依赖 WPF 的类与方法，Mono 下可加载）。
    // 改全局状态（ConnectionConfig.ServerUrl、SearchSettings、MenuOperationPermission）的测试类都放 ClientServerUrl 这一组，不并行。
    [Collection("ClientServerUrl")]
    public class ClientServicesTests
    {
        // C8 销售小票：外设配置（平铺键 + 总部下发的 JSON）合成排版，按 58 纸宽出文本行
        [Fact]
        public void SaleReceipt_ResolvedFromPeripheralConfig_PrintsAt58mm()
        {
            var peripheral = new JObject
            {
                ["receipt_shop_name"] = "星河便利店",
                ["receipt_footer1"] = "欢迎再来",
                ["receipt_print_copies"] = "12",
                [ReceiptSettings.SaleConfigKey] = "{\"paper_width\":58,\"show_store\":\"1\",\"title\":\"\",\"bogus\":\"x\"}"
            };
            // ResolveSale merges the flat receipt_ keys with the JSON stored under SaleConfigKey;
            // the unknown key bogus is dropped, and the numeric paper_width comes back as the
            // string 58.
            var cfg = ReceiptSettings.ResolveSale(peripheral);
            Assert.Equal("58", cfg.Value<string>("paper_width"));
            Assert.Null(cfg["bogus"]);
            // A configured 12 copies comes back as 9.
            Assert.Equal(9, ReceiptSettings.Copies(cfg));

            var lines = ReceiptSettings.BuildSaleLines(cfg, new SaleReceiptData
            {
                OrderNo = "ORD20261112103015001", StoreName = "一店", Cashier = "小李",
                Items = { new SaleReceiptItem { Name = "农夫山泉550ml", Qty = 3, Price = 2m, Subtotal = 6m } },
                Subtotal = 6m, Receivable = 6m, Received = 10m, Change = 4m, HasCashReceived = true, PayMethodName = "现金"
            });

            // At 58 mm a line is 16 display columns, and each Chinese character takes two. The
            // five-character shop name is 10 wide, which leaves 6, so 3 spaces go in front.
            Assert.Equal("   星河便利店", lines[0]);
            // The empty title falls back to the default sale title; its four characters are 8
            // wide, so 4 spaces lead.
            Assert.Equal("    销售小票", lines[1]);
            Assert.All(lines, l => Assert.True(ReceiptSettings.DisplayWidth(l) <= 16, l));
            // 单号放不下：标签独占一行，号码按整行宽折行右对齐
            int no = lines.IndexOf("单号:");
            // The 20-character order number is wider than 16, so the label takes its own line. The
            // first 16 characters fill the next line, and the last 4 are right-aligned behind 12
            // spaces.
            Assert.Equal("ORD2026111210301", lines[no + 1]);
            Assert.Equal("            5001", lines[no + 2]);
            // Label-value lines are padded to exactly 16 columns: the label 门店: is 5 wide and the
            // value 4, leaving 7 spaces.
            Assert.Contains("门店:       一店", lines);
            Assert.Contains("农夫山泉550ml", lines);
            Assert.Contains("实收:      10.00", lines);
            Assert.Contains("找零:       4.00", lines);
            // The receipt ends with the centred footer and two blank lines.
            Assert.Equal(new[] { "    欢迎再来", "", "" }, lines.Skip(lines.Count - 3));
        }

        // 退货单标题固定「退货小票」；状态「已支付」不印，整单折扣只印 0~100 之间
        [Fact]
        public void SaleReceipt_ReturnTitle_StatusAndDiscountRules()
        {
            // These defaults lay lines out 24 columns wide, so the expected titles are centred to
            // 24.
            var cfg = ReceiptSettings.BuildDefaults(false);
            cfg["title"] = "购物凭证";
            cfg["show_status"] = "1";
            cfg["show_discount_rate"] = "true";

            // Status 已支付 is left off even with show_status on, and a rate of 100 is outside the
            // printed range, so neither line appears.
            var paid = ReceiptSettings.BuildSaleLines(cfg, new SaleReceiptData { StoreName = "一店", StatusText = "已支付", DiscountRate = 100 });
            Assert.Contains(ReceiptSettings.CenterDisplay("购物凭证", 24), paid);
            Assert.DoesNotContain(paid, l => l.StartsWith("状态") || l.StartsWith("整单折扣"));

            // A return ignores the configured title, and both this status and a rate of 88.5 are
            // printed.
            var ret = ReceiptSettings.BuildSaleLines(cfg, new SaleReceiptData { StoreName = "一店", IsReturn = true, StatusText = "部分退款", DiscountRate = 88.5 });
            Assert.Contains(ReceiptSettings.CenterDisplay("退货小票", 24), ret);
            Assert.Contains("状态: 部分退款", ret);
            Assert.Contains("整单折扣: 88.5折", ret);
        }

        // MB12 充值小票：纸宽、页脚跟随销售小票，充值自己的 JSON 可再覆盖；赠送为 0 不印
        [Fact]
        public void RechargeReceipt_FollowsSalePaperAndFooter()
        {
            var peripheral = new JObject
            {
                ["receipt_paper_width"] = "58",
                ["receipt_footer1"] = "欢迎再来",
                [ReceiptSettings.RechargeConfigKey] = "{\"footer2\":\"余额可全店通用\"}"
            };
            // The recharge config takes the paper width and footer1 from the sale keys, and then
            // its own JSON adds footer2.
            var cfg = ReceiptSettings.ResolveRecharge(peripheral);
            var lines = ReceiptSettings.BuildRechargeLines(cfg, new RechargeReceiptData
            {
                StoreName = "一店", DocNo = "YE2026110001", MemberName = "王先生", Amount = 200, Gift = 0, AfterBalance = 328.6
            });
            // The six-character title is 12 wide, so 2 leading spaces centre it in 16 columns.
            Assert.Equal("  会员充值小票", lines[1]);
            Assert.All(lines, l => Assert.True(ReceiptSettings.DisplayWidth(l) <= 16, l));
            Assert.Contains(lines, l => l.StartsWith("充值金额:"));
            // Gift is 0, so the gift line is left out.
            Assert.DoesNotContain(lines, l => l.StartsWith("赠送金额"));
            Assert.Contains("    欢迎再来", lines);
            // Seven characters are 14 wide, which leaves one leading space.
            Assert.Contains(" 余额可全店通用", lines);
        }

        // G2 菜单权限：权限树给出每个菜单的按钮，账号的授权键（菜单 / 菜单:按钮 / 菜单:__none）决定能否操作
        [Fact]
        public void MenuPermission_GrantsFromTree_DecideOperations()
        {
            // OpsFor lists a menu's button keys in the order the tree defines them, and an unknown
            // menu gives an empty list.
            Assert.Equal(new[] { "add", "edit", "delete", "audit", "export" }, MenuPermissionTree.OpsFor("purchase_order").Select(o => o.Key));
            Assert.Equal(new[] { "export" }, MenuPermissionTree.OpsFor("Retail_Orders").Select(o => o.Key));
            Assert.Empty(MenuPermissionTree.OpsFor("no_such_menu"));
            // 模块按首次出现的顺序合并：排在「效期」之后的成本分组仍归「单据与库存」
            var stock = MenuPermissionTree.Modules.Single(m => m.Label == "单据与库存");
            Assert.Contains(stock.Groups, g => g.Label == "库存-加权平均成本");

            try
            {
                // purchase_order grants only add and audit, product:__none grants the menu with no
                // buttons, and retail_orders is not listed at all.
                MenuOperationPermission.SetGranted(new[] { "purchase_order", "purchase_order:add", "purchase_order:audit", "product", "product:__none" });
                Assert.True(MenuOperationPermission.CanOp("purchase_order", "audit"));
                Assert.False(MenuOperationPermission.CanOp("purchase_order", "delete"));
                Assert.False(MenuOperationPermission.CanOp("product", "add"));
                // 没收过按钮权限的菜单不限制按钮，但菜单本身不可见
                Assert.True(MenuOperationPermission.CanOp("retail_orders", "export"));
                Assert.False(MenuOperationPermission.CanSee("retail_orders"));
                // Menu keys are compared without regard to case.
                Assert.True(MenuOperationPermission.CanSee("PURCHASE_ORDER"));
                // 前缀要带冒号：purchase 不因 purchase_order:* 而受限
                Assert.False(MenuOperationPermission.IsRestricted("purchase"));

                // null means there is no grant list, so every op and every menu is allowed; the
                // finally block restores this state for other tests.
                MenuOperationPermission.SetGranted(null);   // 管理员
                Assert.True(MenuOperationPermission.CanOp("product", "delete"));
                Assert.True(MenuOperationPermission.CanSee("anything"));
            }
            finally { MenuOperationPermission.SetGranted(null); }
        }

        // G5 检索设置的规则：页大小 5~200、未知字段丢弃、显示列去重、字号 10~20；失败的返回不动缓存
        [Fact]
        public void SearchSettings_Apply_ClampsAndKeepsCacheOnBadReply()
        {
            try
            {
                // The global values are out of range. pageSize 500 is clamped to 200, bogus is
                // dropped from fields, displayFields loses the duplicate name, and font size 30 is
                // cut to 20.
                SearchSettings.Apply(@"{success:true,data:{
                    global:{pageSize:500,mode:'exact',side:'left',fields:['barcode','bogus','name'],displayFields:['name','name','heat'],dropdownFontSize:30},
                    overrides:{'purchase_order':{pageSize:0,side:'middle',fields:[]},'':{pageSize:50}}}}");
                // wholesale_order has no override, so the suffix uses the global values, with the
                // comma between fields URL-encoded as %2C.
                Assert.Equal("fields=barcode%2Cname&mode=exact&side=left&pageSize=200", SearchSettings.QuerySuffix("wholesale_order"));
                Assert.Equal(new[] { "name", "heat" }, SearchSettings.Global.DisplayFields);
                Assert.Equal(20, SearchSettings.Global.DropdownFontSize);
                var po = SearchSettings.Get("PURCHASE_ORDER");
                // The override's pageSize 0 rises to the minimum 5, the unknown side middle
                // becomes both, and an empty field list means all fields.
                Assert.Equal(5, po.PageSize);
                Assert.Equal("both", po.Side);
                Assert.Equal(SearchSettings.AllFieldKeys, po.Fields);
                // The override with an empty key is discarded, which leaves only purchase_order.
                Assert.Single(SearchSettings.Overrides);

                SearchSettings.Apply("{success:false,data:{}}");
                SearchSettings.Apply("not json");
                Assert.Equal(200, SearchSettings.Global.PageSize);

                // A successful reply without data resets everything to defaults: page size 15 and
                // no overrides.
                SearchSettings.Apply("{success:true}");
                Assert.Equal(15, SearchSettings.Global.PageSize);
                Assert.Null(SearchSettings.GetOverride("purchase_order"));
            }
            finally { SearchSettings.Apply("{success:true}"); }
        }

        // X1 单据打印设置：保存后再读回；空白列名、非正列宽不存，读回时用出厂预设；缩放夹在 50~100
        [Fact]
        public void DocPrintConfig_SaveThenLoad()
        {
            // The config file lives beside the test binaries; it is deleted first so Load starts
            // from the factory preset.
            var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DocPrintConfig.PurchaseConfigFile);
            try
            {
                File.Delete(file);
                var cfg = DocPrintConfig.Load(DocPrintConfig.PurchaseConfigFile);
                cfg.PrinterName = "A4 打印机";
                cfg.PrintScale = 120;
                cfg.PrintBarcode = false;
                cfg.PageMarginLeft = 5;
                cfg.ColumnTitles["name"] = "品名";
                cfg.ColumnTitles["spec"] = "  ";
                cfg.ColumnWidths["name"] = 2.5;
                cfg.ColumnWidths["qty"] = 0;
                cfg.Save();

                var back = DocPrintConfig.Load(DocPrintConfig.PurchaseConfigFile);
                Assert.Equal("A4 打印机", back.PrinterName);
                // Scale 120 is read back as 100, and the top margin, never set, keeps the preset
                // -1.
                Assert.Equal(100, back.PrintScale);
                Assert.False(back.PrintBarcode);
                Assert.Equal(5, back.PageMarginLeft);
                Assert.Equal(-1, back.PageMarginTop);
                Assert.Equal("品名", back.ColumnTitles["name"]);
                // The blank title and the zero width were not kept, so those keys are absent.
                Assert.False(back.ColumnTitles.ContainsKey("spec"));
                Assert.Equal(2.5, back.ColumnWidths["name"]);
                Assert.False(back.ColumnWidths.ContainsKey("qty"));
            }
            finally { File.Delete(file); }
        }

        // 旧版批发单配置升级：只留打印机 / 纸张 / 份数 / 缩放 / 抬头，其余回到出厂预设并写回新版本号
        [Fact]
        public void DocPrintConfig_OldWholesaleFile_ResetsToPresetKeepingPrinter()
        {
            var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DocPrintConfig.WholesaleConfigFile);
            try
            {
                // A revision-1 file with a scale below the range and non-preset font, margin and
                // printCode values.
                File.WriteAllText(file, "{configRevision:1,printerName:'P1',copies:2,printScale:30,fontSizeBody:20,pageMarginLeft:5,printCode:true,titleText:'出库单'}");
                var cfg = DocPrintConfig.Load(DocPrintConfig.WholesaleConfigFile);
                Assert.Equal("P1", cfg.PrinterName);
                Assert.Equal(2, cfg.Copies);
                // Scale 30 is kept but clamped up to 50.
                Assert.Equal(50, cfg.PrintScale);
                Assert.Equal("出库单", cfg.TitleText);
                // Font size, left margin and printCode return to the preset values 10, 0 and
                // false.
                Assert.Equal(10, cfg.FontSizeBody);
                Assert.Equal(0, cfg.PageMarginLeft);
                Assert.False(cfg.PrintCode);
                // Load writes the file back with the current revision number.
                Assert.Equal(DocPrintConfig.CurrentConfigRevision, JObject.Parse(File.ReadAllText(file)).Value<int>("configRevision"));
            }
            finally { File.Delete(file); }
        }

        // T1 传秤：按大华口令把商品写进网口秤，秤回 ETX 即成功
        [Fact]
        public void ScaleUpload_SendsDahuaFrameOverTcp_AndReadsAck()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                var received = Task.Run(() =>
                {
                    using (var c = listener.AcceptTcpClient())
                    {
                        var s = c.GetStream();
                        var sb = new StringBuilder();
                        // Reads bytes until the text ends with CRLF or the stream closes.
                        for (int b; !sb.ToString().EndsWith("\r\n") && (b = s.ReadByte()) >= 0;) sb.Append((char)b);
                        // 0x03 is the ETX acknowledgement that makes Send return true.
                        s.WriteByte(0x03);
                        // Blocks until the client closes, so the connection stays open while the
                        // client reads the acknowledgement.
                        s.ReadByte();   // 等客户端关闭
                        return sb.ToString();
                    }
                });

                using (var up = new ScaleUploadService())
                {
                    var log = new List<string>();
                    up.Log += log.Add;
                    up.OpenTcp("127.0.0.1", port);
                    // OpenTcp raises exactly one log message on connecting, naming the host and
                    // port.
                    Assert.Equal("已连接网口秤 127.0.0.1:" + port, Assert.Single(log));
                    Assert.True(up.Send(new ScalePluItem { Plu = 12, Code = 1234567, Price = 12.5m, TareGram = 125, Name = "苹果", ValidityDays = 7, StoreNo = 3 }));
                }
                // Tracing the item: PLU 12 gives 0012, code 1234567 stays seven digits, and price
                // 12.5 becomes 001250, the price in cents over six digits. The following 0 is the
                // weigh-mode digit; the next test gets 1 there with WeighMode false. The name's
                // code group follows B, and the frame ends with CDE and CRLF.
                Assert.Equal("!0V0012A1234567001250" + "0" + "000000" + "007" + "03" + new string('0', 15) + "25" + new string('0', 31)
                    + "B" + "38272591" + "CDE\r\n", received.Result);
            }
            finally { listener.Stop(); }
        }

        // 传秤的出错路径与字段规则：未连接即发送报错；秤不回 ETX 为失败；超长取末几位、负数为 0、非中文不编码
        [Fact]
        public void ScaleUpload_ErrorsAndFieldRules()
        {
            using (var up = new ScaleUploadService())
                Assert.Equal("秤未连接", Assert.ThrowsAny<Exception>(() => up.Send(new ScalePluItem())).Message);

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                // The listener accepts the connection but never answers, so no ETX arrives.
                var accepted = listener.AcceptTcpClientAsync();
                using (var up = new ScaleUploadService())
                {
                    up.OpenTcp("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, 300);
                    // With no ETX within the 300 limit, Send returns false instead of throwing.
                    Assert.False(up.Send(new ScalePluItem { Plu = 1, Name = "梨" }, 300));
                }
                accepted.Result.Close();
            }
            finally { listener.Stop(); }

            // PLU 123456 keeps its last four digits, 3456; code -5 becomes 0000000; and price
            // 1234.567 becomes 123457 cents after rounding.
            var frame = ScaleUploadService.BuildDahuaFrame(new ScalePluItem { Plu = 123456, Code = -5, Price = 1234.567m, WeighMode = false, Name = "A苹 " });
            Assert.StartsWith("!0V3456A0000000123457" + "1", frame);
            // Only the Chinese character is encoded, so the name group holds a single four-digit
            // code.
            Assert.EndsWith("B3827CDE\r\n", frame);
        }

        // C2 计价秤读数：顶尖 OS2 帧（? 开头为不稳定）、大华 ACS（克，连续两次相同才稳定）、大华 TCS（取 N 净重）、无帧裸数字
        [Fact]
        public void ScaleService_ParsesWeightOfEachModel()
        {
            // OS2: the ? frame gives an unstable 1.250 and the next frame a stable one. The third
            // frame is split across two chunks and joined in the buffer, and the negative -0.500
            // frame yields no reading.
            Assert.Equal(new[] { "1.250?", "1.250", "2.000" }, Feed("dingjian_os2",
                "\u0002?+001.250kg\u0003", "\u0002 +001.250kg\u0003\u0002 +00", "2.000kg\u0003", "\u0002 -000.500kg\u0003"));
            // ACS in grams: 001250 is 1.25 kg, unstable when first seen and stable when repeated,
            // even though the repeat arrives in two pieces. The negative reading is not reported.
            Assert.Equal(new[] { "1.25?", "1.25" }, Feed("dahua_acs", "W001250\r\nW0012", "50\r\nW-00100\r\n"));
            // TCS takes the number after N, 1.250; the frame without N reports 0.5, and both stay
            // unstable.
            Assert.Equal(new[] { "1.250?", "0.5?" }, Feed("dahua_tcs", "G 2.000 N  1.250 kg\u0003G 0.5\u0003"));
            // Without frame markers, a bare number on a CRLF-ended line is read as a stable
            // weight.
            Assert.Equal(new[] { "12.345" }, Feed("dingjian_os2", "  12.345 kg\r\n"));
            // 一块里有几帧时全部读完，报最后一帧；没有行尾的半行留到下一块再读
            Assert.Equal(new[] { "1.000", "2.000" }, Feed("dingjian_os2", "\u0002 +001.000kg\u0003\u0002 +002.000kg\u0003"));
            Assert.Equal(new[] { "12.345", "12.346" }, Feed("dingjian_os2", "  12.345 kg\r\n  12.3", "45 kg\r\n  12.3", "46 kg\r\n"));
        }

        // 串口收到的数据块依次进 ScaleService 的缓冲再解析（Mono 的串口不触发 DataReceived，这里直接喂缓冲），返回听到的重量（? = 不稳定）
        private static List<string> Feed(string model, params string[] chunks)
        {
            // The reflection reaches private members: _model, _buffer and ParseBuffer.
            const BindingFlags F = BindingFlags.NonPublic | BindingFlags.Instance;
            var scale = new ScaleService();
            var heard = new List<string>();
            scale.WeightChanged += (w, stable) => heard.Add(w + (stable ? "" : "?"));
            typeof(ScaleService).GetField("_model", F).SetValue(scale, model);
            var buf = typeof(ScaleService).GetField("_buffer", F);
            foreach (var c in chunks)
            {
                // Appending to the buffer rather than replacing it keeps any partial frame left
                // over from the previous chunk.
                buf.SetValue(scale, (string)buf.GetValue(scale) + c);
                typeof(ScaleService).GetMethod("ParseBuffer", F).Invoke(scale, null);
            }
            return heard;
        }
    }

    // 走接口的作业：ConnectionConfig.ServerUrl 指向 127.0.0.1 上的测试服务端
    [Collection("ClientServerUrl")]
    public class ClientRequestTests
    {
        // W3 快递下单：请求体原样发出，返回运单；记打印状态的请求体；面单 base64 解成字节
        [Fact]
        public async Task Express_CreatePrintMarkAndLabel()
        {
            // Replies are chosen by path: shipment creation, the base64 label, and a bare success
            // for anything else, such as the print mark.
            using (var api = new FakeBackend((m, path, body) =>
                path == "/api/express/shipments" ? "{success:true,data:{id:9,orderId:5,waybillNo:'STO1',status:1,receiverCity:'杭州',receiverDetail:'文一路1号'}}"
                : path.EndsWith("/label?format=base64") ? "{success:true,data:{base64:'iVBORw=='}}"
                : "{success:true}"))
            {
                var r = await ExpressClient.CreateShipmentAsync(new JObject { ["orderId"] = 5, ["receiverName"] = "张三" });
                Assert.True(r.Ok);
                Assert.Equal(9, r.Shipment.Id);
                // Status 1 counts as printable, and the address is the city followed by the
                // detail.
                Assert.True(r.Shipment.CanPrint);
                Assert.Equal("杭州文一路1号", r.Shipment.ReceiverAddress);
                // The request body is the caller's JObject, sent as compact JSON.
                Assert.Equal("POST /api/express/shipments {\"orderId\":5,\"receiverName\":\"张三\"}", api.Requests[0]);

                Assert.True((await ExpressClient.MarkPrintAsync(9, "task", true)).Ok);
                Assert.Equal("POST /api/express/shipments/9/print {\"stage\":\"task\",\"isReprint\":true}", api.Requests[1]);

                // The label bytes are the decoded base64 field of the reply.
                Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, await ExpressClient.GetLabelBytesAsync(9));
            }
        }

        // 快递查询串的拼法与失败路径：空条件不拼、关键字转义、无效单号不发请求；失败下单仍带回已建的记录
        [Fact]
        public async Task Express_QueriesAndFailures()
        {
            // Every POST fails with an error but still carries data, and orderIds queries get one
            // valid and one zero order id.
            using (var api = new FakeBackend((m, path, body) =>
                m == "POST" ? "{success:false,error:'月结账号余额不足',data:{id:10}}"
                : path.Contains("orderIds=") ? "{success:true,data:[{orderId:5,waybillNo:'A'},{orderId:0}]}"
                : path.Contains("/label") ? "{success:true,data:{base64:''}}"
                : "{success:true,data:[]}"))
            {
                // With no order id, keyword or store, no query string is added.
                await ExpressClient.GetShipmentsAsync(0);
                // The keyword is trimmed and escaped, with the inner space as %20, and the
                // parameters go in the order orderId, storeId, keyword.
                await ExpressClient.GetShipmentsAsync(5, " 李 四 ", 3);
                // Ids 0 and -1 are dropped before the request, so only 5 and 7 are sent.
                var map = await ExpressClient.GetShipmentSummariesAsync(new[] { 0, 5, -1, 7 });
                // When no valid id remains, no request is sent and the map is empty.
                Assert.Empty(await ExpressClient.GetShipmentSummariesAsync(new[] { 0, -2 }));
                // GET entries end with a space because the logged body is empty.
                Assert.Equal(new[]
                {
                    "GET /api/express/shipments ",
                    "GET /api/express/shipments?orderId=5&storeId=3&keyword=%E6%9D%8E%20%E5%9B%9B ",
                    "GET /api/express/shipments?orderIds=5,7 "
                }, api.Requests);
                // The reply's entry with orderId 0 is left out, and 7 is missing from the reply,
                // so only 5 is keyed.
                Assert.Equal(new[] { 5 }, map.Keys);

                var failed = await ExpressClient.CreateShipmentAsync(new JObject());
                Assert.False(failed.Ok);
                Assert.Equal("月结账号余额不足", failed.Error);
                // A failed creation still returns the shipment record from data.
                Assert.Equal(10, failed.Shipment.Id);

                // An empty base64 string throws InvalidOperationException instead of returning no
                // bytes.
                var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => ExpressClient.GetLabelBytesAsync(10));
                Assert.Equal("面单内容为空", ex.Message);
            }
        }

        // G5 检索设置：从服务端拉取后，单据搜索请求按覆盖项拼参数；拉取失败保留已有设置
        [Fact]
        public async Task SearchSettings_SyncFromServer_DrivesQuery()
        {
            try
            {
                // The reply sets the global mode to exact, and the purchase_order override sets
                // only pageSize and fields.
                using (new FakeBackend((m, path, body) => "{success:true,data:{global:{mode:'exact'},overrides:{purchase_order:{pageSize:30,fields:['barcode']}}}}"))
                    await SearchSettings.SyncFromServerAsync();
                // An override does not inherit from global: purchase_order gets the default mode
                // fuzzy and side both, while sale_order, which has no override, gets exact.
                Assert.Equal("fields=barcode&mode=fuzzy&side=both&pageSize=30", SearchSettings.QuerySuffix("purchase_order"));
                Assert.Equal("exact", SearchSettings.Get("sale_order").Mode);

                using (new FakeBackend((m, path, body) => "{success:false}"))
                    await SearchSettings.SyncFromServerAsync();
                // A failed sync keeps the previous override's page size of 30.
                Assert.Equal(30, SearchSettings.Get("purchase_order").PageSize);
            }
            finally { SearchSettings.Apply("{success:true}"); }
        }

        // X2 列设置：保存的显示 / 导出 / 打印列先进本地再提交服务端；同步服务端布局时整表替换
        [Fact]
        public async Task PageLayout_SaveThenSync()
        {
            // POST requests succeed, and any GET returns a layout table that holds only
            // Retail_Orders.
            using (var api = new FakeBackend((m, path, body) => m == "POST" ? "{success:true}"
                : "{success:true,data:{layouts:{Retail_Orders:{display:['单号','金额'],export:['单号'],print:[]}}}}"))
            try
            {
                // export is passed as null and sent as an empty array.
                Assert.True(await PageLayoutStore.SaveAsync("purchase_list", new List<string> { "单号", "供应商" }, null, new List<string> { "单号" }));
                Assert.Equal("POST /api/page-layout {\"key\":\"purchase_list\",\"display\":[\"单号\",\"供应商\"],\"export\":[],\"print\":[\"单号\"]}", api.Requests[0]);
                // The saved layout is readable locally at once, under a key matched regardless of
                // case.
                Assert.Equal(new[] { "单号", "供应商" }, PageLayoutStore.GetGroup("PURCHASE_LIST", "display"));

                await PageLayoutStore.SyncAsync();
                // Sync replaces the whole local table, so the purchase_list layout saved above is
                // gone.
                Assert.Null(PageLayoutStore.GetGroup("purchase_list", "display"));
                Assert.Equal(new[] { "单号" }, PageLayoutStore.GetGroup("retail_orders", "export"));
                Assert.Empty(PageLayoutStore.GetGroup("retail_orders", "print"));
                // A group the server never sent is null, while an empty one is an empty list.
                Assert.Null(PageLayoutStore.GetGroup("retail_orders", "width"));
            }
            finally { File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "page_layouts_cache.json")); }
        }
    }

    // 127.0.0.1 上的测试服务端：记下每个请求（"方法 路径 请求体"），回 reply 给出的 JSON；期间 ServerUrl 指向它
    internal sealed class FakeBackend : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _oldUrl;
        /// <summary>
        /// Each entry is the method, the path with its query, and the body, joined by spaces.
        /// </summary>
        public readonly List<string> Requests = new List<string>();

        public FakeBackend(Func<string, string, string, string> reply)
        {
            // Binding to port 0 lets the OS choose a free loopback port, which is released at once
            // for the HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string url = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(url + "/");
            _listener.Start();
            _oldUrl = ConnectionConfig.Instance.ServerUrl;
            // ServerUrl is global, so every client call in the test reaches this listener until
            // Dispose restores the old value.
            ConnectionConfig.Instance.ServerUrl = url;
            Task.Run(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    // GetContext throws after Stop, which ends the loop.
                    try { ctx = _listener.GetContext(); } catch { return; }
                    string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    // PathAndQuery keeps the query string, so tests can check the encoded
                    // parameters.
                    string method = ctx.Request.HttpMethod, path = ctx.Request.Url.PathAndQuery;
                    lock (Requests) Requests.Add(method + " " + path + " " + body);
                    string json;
                    // The reply is reparsed, so relaxed JSON with unquoted keys and single quotes
                    // goes out as standard JSON. A reply that fails to parse becomes an error
                    // response carrying the exception text.
                    try { json = JToken.Parse(reply(method, path, body)).ToString(); }
                    catch (Exception ex) { json = "{\"success\":false,\"error\":\"" + ex.Message + "\"}"; }
                    byte[] data = Encoding.UTF8.GetBytes(json);
                    ctx.Response.ContentType = "application/json; charset=utf-8";
                    ctx.Response.OutputStream.Write(data, 0, data.Length);
                    ctx.Response.Close();
                }
            });
        }

        public void Dispose()
        {
            // The old ServerUrl is restored before the listener stops.
            ConnectionConfig.Instance.ServerUrl = _oldUrl;
            _listener.Stop();
        }
    }
}
