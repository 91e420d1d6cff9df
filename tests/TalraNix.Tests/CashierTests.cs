/*
 * Tests cashier rules through client service classes: cart line rounding, the scan-pay service's
 * static merchant and channel settings, refund amounts and the payment split, and parked orders
 * stored through a local HTTP listener. Tests that change ScanPayLocalService.MerchantNo and
 * Channel put them back in finally blocks. The parked-order test points ConnectionConfig's
 * ServerUrl at its own fake server and restores it afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Controls;
using TalraNix.Client.WPF.Services;
using Xunit;

namespace TalraNix.Tests
{
    // 收银台的规则（只用不依赖 WPF 界面的类，Mono 下可加载）
    public class CashierTests
    {
        // C4 购物车：小计按分取整（银行家舍入），数量显示去掉末尾 0
        [Fact]
        public void CartLine_Subtotal_RoundsToCents()
        {
            var line = new CartItem { Price = 0.25m, Quantity = 0.5m, OriginalPrice = 0.25m };
            // 0.25 × 0.5 = 0.125; banker's rounding to cents keeps the even digit, giving 0.12.
            Assert.Equal(0.12m, line.Subtotal);
            line.Quantity = 1.5000m;
            Assert.Equal("1.5", line.QuantityDisplay);
            // 0.25 × 1.5 = 0.375 rounds to 0.38, because 8 is the even neighbour.
            Assert.Equal(0.38m, line.Subtotal);
        }

        // C7/C15 扫码收款（易宝直连）：没缓存商户号、非易宝通道都不发起；通道未付款时按“支付中”返回，付款后查询为成功
        [Fact]
        public void ScanPayLocal_PaysUnpaidUntilGatewaySaysPaid()
        {
            // Ticks give each run its own order number, which the stub gateway's trade status is
            // keyed by.
            string orderNo = "ORD" + DateTime.Now.Ticks;
            try
            {
                // An empty merchant number makes Pay fail, with an error text that mentions the
                // merchant number.
                ScanPayLocalService.MerchantNo = "";
                var noMerchant = ScanPayLocalService.Pay(orderNo, 12.5m, "134567890123456789");
                Assert.False(noMerchant.Value<bool>("success"));
                Assert.Contains("商户号", noMerchant.Value<string>("errorMsg"));

                ScanPayLocalService.MerchantNo = "10080000001";
                // A channel other than YeePay is refused, and the error names the configured
                // channel.
                ScanPayLocalService.Channel = "lakala";
                var otherChannel = ScanPayLocalService.Pay(orderNo, 12.5m, "134567890123456789");
                Assert.False(otherChannel.Value<bool>("paySuccess"));
                Assert.Contains("lakala", otherChannel.Value<string>("errorMsg"));

                // With a merchant number and this channel the order is accepted but still unpaid:
                // success is true, paySuccess false, paying true, and the gateway trade number is
                // returned.
                ScanPayLocalService.Channel = "YeePay";
                var pay = ScanPayLocalService.Pay(orderNo, 12.5m, "134567890123456789");
                Assert.True(pay.Value<bool>("success"));
                Assert.False(pay.Value<bool>("paySuccess"));
                Assert.True(pay.Value<bool>("paying"));
                string tradeNo = pay["data"].Value<string>("yeepayOrderNo");
                Assert.False(string.IsNullOrEmpty(tradeNo));

                Assert.True(ScanPayLocalService.Query(orderNo).Value<bool>("paying"));

                // Sets the stub client's status for this order, so the next query, given both
                // numbers, reports it paid.
                SDK.yop.client.YopRsaClient.SetTradeStatus(orderNo, "SUCCESS");
                var paid = ScanPayLocalService.Query(orderNo, tradeNo);
                Assert.True(paid.Value<bool>("paySuccess"));

                // 通道不认识的单号：查询结果带回通道的错误文字
                var unknown = ScanPayLocalService.Query("NOPE" + orderNo);
                Assert.False(unknown.Value<bool>("paySuccess"));
                Assert.Equal("订单不存在", unknown.Value<string>("errorMsg"));
            }
            finally
            {
                // These settings are static and would leak into other tests, so both are reset
                // even when an assertion fails.
                ScanPayLocalService.MerchantNo = "";
                ScanPayLocalService.Channel = "yeepay";
            }
        }

        // C7 联网扫码收款：门店 resolve 回复里的通道与商户号（旧字段 yeepayMerchantNo 亦可）填进本地收款服务，收款直达通道
        [Fact]
        public void ScanPayLocal_OnlineResolveFillsMerchantNo()
        {
            try
            {
                // The channel value carries surrounding spaces and the merchant number sits under
                // the older field name; ApplyResolve still returns true, and Pay then reaches
                // paying.
                Assert.True(ScanPayLocalService.ApplyResolve(JObject.Parse("{success:true,configured:true,channel:' YeePay ',yeepayMerchantNo:'10080000002'}")));
                var pay = ScanPayLocalService.Pay("ORD" + DateTime.Now.Ticks + "R", 8m, "134567890123456789");
                Assert.True(pay.Value<bool>("paying"), pay.Value<string>("errorMsg"));
            }
            finally
            {
                ScanPayLocalService.MerchantNo = "";
                ScanPayLocalService.Channel = "yeepay";
            }
        }

        // C10 退款：按原单实收/商品小计比例折算退货金额，超过实收按实收封顶
        [Fact]
        public void Refund_AmountSpreadsOrderDiscount_CappedAtReceivable()
        {
            // Goods total 100 + 100 = 200 against a receivable of 180, so each returned amount is
            // scaled by 180 / 200 = 0.9.
            var items = JArray.Parse(@"[{productId:1,quantity:2,subtotal:100},{productId:2,quantity:1,subtotal:100}]");
            // Returning 1 of the 2 units of product 1 gives 100 / 2 × 1 × 0.9 = 45. In the next
            // case 5 units are cut to the 2 sold, so 200 × 0.9 = 180, which also equals the
            // receivable cap.
            Assert.Equal(45, RefundHelper.ComputeRefundAmount(items, new Dictionary<int, double> { [1] = 1 }, 180));
            // 退货数量超过售出数量按售出数量算
            Assert.Equal(180, RefundHelper.ComputeRefundAmount(items, new Dictionary<int, double> { [1] = 5, [2] = 1 }, 180));
            // A product that is not on the order adds nothing, so the refund is 0.
            Assert.Equal(0, RefundHelper.ComputeRefundAmount(items, new Dictionary<int, double> { [9] = 1 }, 180));
        }

        // C10 原路退回：按原单各付款方式比例分摊，尾差给最后一种；扫码键可换成实际通道编码
        [Fact]
        public void Refund_SplitsByOriginalPayments()
        {
            var payments = JArray.Parse(@"[{code:'scan',amount:60},{code:'cash',amount:40}]");
            // 60 was paid by scan and 40 in cash out of 100, so a refund of 50 splits into 30 and
            // 20.
            var split = RefundHelper.ComputeSplit(payments, 50);
            Assert.Equal(30, split.ScanAmount);
            Assert.Equal(20, split.CashAmount);

            // Three equal payments of 1 and a refund of 1: the first two get 0.33 each, and the
            // last takes the remainder, 1 − 0.66 = 0.34.
            var three = RefundHelper.ComputeSplit(JArray.Parse(@"[{code:'cash',amount:1},{code:'balance',amount:1},{code:'special',amount:1}]"), 1);
            Assert.Equal(0.33, three.CashAmount);
            Assert.Equal(0.34, three.SpecialBalanceAmount);

            // The channel code replaces the generic scan key, so the scan share appears under
            // yeepay and no scan key is written.
            var body = RefundHelper.BuildPayAmountsObject(split, "yeepay");
            Assert.Equal(30, body.Value<double>("yeepay"));
            Assert.Null(body["scan"]);
        }

        // C9 挂单/取单：挂单写入服务端后原样读回（购物车、整单优惠、会员快照），无效 Id 不发删除请求
        [Fact]
        public async Task ParkedOrder_RoundTripsThroughServer()
        {
            var listener = StartFakeServer(out string baseUrl, out var requests);
            string oldUrl = ConnectionConfig.Instance.ServerUrl;
            ConnectionConfig.Instance.ServerUrl = baseUrl;
            try
            {
                var order = new ParkedOrder
                {
                    Items = new List<CartItem> { new CartItem { ProductId = 3, Name = "苹果", Price = 5m, OriginalPrice = 6m, Quantity = 1.5m, DiscountAmount = 1m } },
                    TotalAmount = 7.5m,
                    OrderAdjustDiscount = 0.5m,
                    Member = new ParkedMemberSnapshot { Id = 8, Name = "王五", Balance = 20 }
                };
                int id = await ParkedOrderStore.AddAsync(order, 2, "收银员", 1);
                Assert.Equal(7, id);

                var list = await ParkedOrderStore.LoadAllAsync(2, 1);
                var back = Assert.Single(list);
                Assert.Equal(7, back.DbId);
                // Quantity, original price, order discount and member survive the trip through the
                // server's JSON, and the display texts are built from them.
                Assert.Equal(1.5m, back.Items[0].Quantity);
                Assert.Equal(6m, back.Items[0].OriginalPrice);
                Assert.Equal(0.5m, back.OrderAdjustDiscount);
                Assert.Equal("王五", back.MemberText);
                Assert.Equal("共 1.5 件", back.ItemCountText);

                // Counting requests before the call shows that an id of 0 is rejected locally,
                // with no DELETE sent.
                int before = requests.Count;
                Assert.False(await ParkedOrderStore.RemoveAsync(0));
                Assert.Equal(before, requests.Count);
                Assert.True(await ParkedOrderStore.RemoveAsync(7));
                Assert.Equal("DELETE /api/parked-orders/7", requests[requests.Count - 1]);
            }
            finally
            {
                ConnectionConfig.Instance.ServerUrl = oldUrl;
                listener.Stop();
            }
        }

        // 测试自己的挂单服务端：POST 存下挂单并回 id=7，GET 返回存下的那张，DELETE 回成功
        private static HttpListener StartFakeServer(out string baseUrl, out List<string> requests)
        {
            // Binding to port 0 lets the OS pick a free loopback port; the TcpListener is stopped
            // at once so HttpListener can take that port.
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            int port = ((IPEndPoint)tcp.LocalEndpoint).Port;
            tcp.Stop();
            baseUrl = "http://127.0.0.1:" + port;
            var listener = new HttpListener();
            listener.Prefixes.Add(baseUrl + "/");
            listener.Start();
            // The list reaches the caller through the out parameter; a lambda cannot capture an
            // out parameter, hence the local alias.
            var log = requests = new List<string>();
            // Only the latest POST body is kept, with the server's id and createdAt added; GET
            // returns it as the one element of data.
            JObject stored = null;
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    // GetContext throws once the listener is stopped, which ends the loop and the
                    // task.
                    try { ctx = listener.GetContext(); } catch { return; }
                    string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    log.Add(ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath);
                    JObject reply;
                    if (ctx.Request.HttpMethod == "POST")
                    {
                        stored = JObject.Parse(body);
                        stored["id"] = 7;
                        stored["createdAt"] = "2026-01-01 10:00:00";
                        reply = new JObject { ["success"] = true, ["id"] = 7 };
                    }
                    else if (ctx.Request.HttpMethod == "GET")
                        reply = new JObject { ["success"] = true, ["data"] = new JArray(stored) };
                    else
                        reply = new JObject { ["success"] = true };
                    byte[] data = Encoding.UTF8.GetBytes(reply.ToString());
                    ctx.Response.ContentType = "application/json";
                    ctx.Response.OutputStream.Write(data, 0, data.Length);
                    ctx.Response.Close();
                }
            });
            return listener;
        }
    }
}
