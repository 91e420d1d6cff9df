/*
 * Exercises OfflineStore and OfflineSyncService against an isolated SQLite file: offline account
 * checks, uploading queued orders, and the exchange that downloads products, prices and payment
 * settings. The static constructor fixes DbPath under a temp Root for the whole run, and each
 * instance constructor confirms this and that the database opens. FakeBackend answers by method,
 * path and body and records each call as "METHOD path body". The database is shared across tests,
 * so upload and exchange tests first drain leftover orders; the Collection attribute keeps xUnit
 * from running this class in parallel with others in that collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using Xunit;

namespace TalraNix.Tests
{
    // S4 离线登录、C15 离线收银（暂存单补传、离线数据交换）：OfflineStore 落 SQLite，OfflineSyncService 走接口
    [Collection("ClientServerUrl")]
    public class OfflineStoreTests
    {
        // 离线库在 %APPDATA%\talranix\offline.db（Mono 下即 XDG_CONFIG_HOME），路径在 OfflineStore 类初始化时定下：
        // 先指向新的临时目录再初始化，不碰本机真正的离线库
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "tnx-offline-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Root is assigned before this body runs. XDG_CONFIG_HOME points at it only while
        /// OfflineStore's static constructor is forced, then the old value returns.
        /// </summary>
        static OfflineStoreTests()
        {
            var old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
            try { System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(OfflineStore).TypeHandle); }
            finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", old); }
        }

        public OfflineStoreTests()
        {
            // Every test instance checks that the database really lives under Root before using
            // it.
            Assert.StartsWith(Root, OfflineStore.DbPath);
            Assert.True(OfflineStore.TryProbe(out string error), "SQLite 离线库打不开：" + error);
        }

        /// <summary>
        /// Builds the JSON text of a queued order. Passing items as "[]" gives an order with no
        /// lines, which the upload archives instead of sending.
        /// </summary>
        private static string Order(string no, string items = "[{productId:1,quantity:1}]")
            => new JObject { ["orderNo"] = no, ["storeId"] = 2, ["accountId"] = 3, ["storeName"] = "一店", ["accountName"] = "小李", ["actualAmount"] = 9.9, ["items"] = JArray.Parse(items) }.ToString();

        // 把此前留下的待上传单全部传掉，后面的计数从零开始
        private static async Task DrainPending()
        {
            // Any leftover orders are accepted by a backend that always reports success.
            using (new FakeBackend((m, p, b) => "{success:true}"))
                await OfflineSyncService.UploadPendingAsync();
            Assert.Equal(0, OfflineStore.GetPendingCount());
        }

        // S4 离线登录：在线登录成功时存下的账号，用同一密码离线校验通过，错密码 / 未知账号不通过；重存后旧密码失效
        [Fact]
        public void OfflineLogin_VerifiesSavedAccount()
        {
            // Saves an account with role cashier, store 2 and customer C001, as the assertions
            // below read back.
            OfflineStore.SaveAccount("cashier01", "pw-123", "小李", "cashier", 3, 2, "一店", "0571-1", "C001");
            var acc = OfflineStore.VerifyAccount("cashier01", "pw-123");
            Assert.Equal("小李", acc.DisplayName);
            Assert.Equal(2, acc.StoreId);
            Assert.Equal("C001", acc.CustomerId);
            // LastLoginAt is set when the account is saved, so it falls within a few minutes of
            // now.
            Assert.True((DateTime.Now - acc.LastLoginAt).TotalMinutes < 5);
            Assert.True(OfflineStore.HasAnyAccount());

            Assert.Null(OfflineStore.VerifyAccount("cashier01", "pw-124"));
            Assert.Null(OfflineStore.VerifyAccount("nobody", "pw-123"));

            // Re-saving with a null role keeps the earlier role "cashier", while the new password
            // replaces the old one.
            OfflineStore.SaveAccount("cashier01", "new-pw", "小李", null, 3, 2, null, null, null);
            Assert.Null(OfflineStore.VerifyAccount("cashier01", "pw-123"));
            Assert.Equal("cashier", OfflineStore.VerifyAccount("cashier01", "new-pw").Role);
        }

        // C15 补传：完整的暂存单原样 POST /api/orders；服务端拒收的记失败留待重试；内容不完整的归档不发
        [Fact]
        public async Task UploadPending_SendsQueuedOrders()
        {
            await DrainPending();
            // The three order numbers share one GUID, so the backend can tell them apart by their
            // -R and -X suffixes.
            string ok = "OFF" + Guid.NewGuid().ToString("N"), bad = ok + "-R", broken = ok + "-X";
            Assert.True(OfflineStore.EnqueueOrder(ok, Order(ok)));
            Assert.True(OfflineStore.EnqueueOrder(broken, Order(broken, items: "[]")));
            Assert.True(OfflineStore.EnqueueOrder(bad, Order(bad)));
            // EnqueueOrder accepted all three, including the incomplete one.
            Assert.Equal(3, OfflineStore.GetPendingCount());

            using (var api = new FakeBackend((m, p, body) => body.Contains(bad) ? "{success:false,error:'库存不足'}" : "{success:true}"))
            {
                var r = await OfflineSyncService.UploadPendingAsync();
                // One order accepted, one rejected, and the server's rejection text; the broken
                // order counts in neither number.
                Assert.Equal(Tuple.Create(1, 1, "库存不足"), r);
                // Only two POSTs go out, in queue order, each body identical to the stored JSON;
                // the broken order never reaches the server.
                Assert.Equal(new[] { "POST /api/orders " + Order(ok), "POST /api/orders " + Order(bad) }, api.Requests);
            }
            Assert.False(OfflineSyncService.Uploading);
            // UploadDone reaches 3, counting the archived order together with the two that were
            // sent.
            Assert.Equal(3, OfflineSyncService.UploadDone);
            var left = Assert.Single(OfflineStore.GetPendingOrders());
            Assert.Equal(bad, left.OrderNo);
            // The rejected order stays queued with RetryCount 1.
            Assert.Equal(1, left.RetryCount);
        }

        // 连续失败 5 次的单子不再发送，归档后不算待上传
        [Fact]
        public async Task UploadPending_ArchivesAfterFiveFailures()
        {
            await DrainPending();
            string no = "OFF" + Guid.NewGuid().ToString("N");
            OfflineStore.EnqueueOrder(no, Order(no));
            long id = OfflineStore.GetPendingOrders().Single().Id;
            // Five failures are recorded directly through MarkFailed, without any upload attempt.
            for (int i = 0; i < 5; i++) OfflineStore.MarkFailed(id, new string('x', 400));

            using (var api = new FakeBackend((m, p, b) => "{success:true}"))
            {
                // Zero uploaded, zero failed and an empty error text: the order is archived
                // without a request.
                Assert.Equal(Tuple.Create(0, 0, ""), await OfflineSyncService.UploadPendingAsync());
                Assert.Empty(api.Requests);
            }
            Assert.Equal(0, OfflineStore.GetPendingCount());
        }

        // C15 交换：先比对版本，再分页下载商品、全门店零售价、付款方式、收款通道写进离线库；版本没变就跳过
        [Fact]
        public async Task Exchange_DownloadsChangedTables_ThenSkipsWhenUpToDate()
        {
            await DrainPending();
            // Blanking the stored versions, the customer lock and the scan-pay config forces every
            // table to download on this run.
            foreach (var k in new[] { "sync_ver_products", "sync_ver_prices", "sync_ver_payments", "locked_customer_id", "scanpay_config" })
                OfflineStore.SetMeta(k, "");
            // Each path gets a fixed reply: products in two pages of 500, all-store prices in one
            // page of 5000, payment methods and the scan-pay channel. Any other path gets success
            // false.
            using (var api = new FakeBackend((m, p, b) =>
                p == "/api/sync/versions" ? "{success:true,products:'p1',prices:'r1',payments:'m1',customerId:'C001'}"
                : p == "/api/store-prices?storeId=7&page=1&pageSize=500" ? "{total:3,data:[{product_id:1,name:'可乐',barcode:'690',category_id:4,retail_price:3.5},{product_id:2,name:'雪碧',retail_price:3}]}"
                : p == "/api/store-prices?storeId=7&page=2&pageSize=500" ? "{total:3,data:[{product_id:3,name:'芬达',retail_price:'3.2'}]}"
                : p == "/api/sync/store-prices?page=1&pageSize=5000" ? "{success:true,total:2,rows:[{productId:1,storeId:7,retailPrice:3.8},{productId:1,storeId:8,retailPrice:4}]}"
                : p == "/api/payment-methods" ? "[{code:'cash',name:'现金'},{code:'wechat',name:'微信',isEnabled:'0'}]"
                : p == "/api/scan-pay/resolve?storeId=7" ? "{success:true,channel:' YeePay ',merchantNo:'10086001234'}"
                : "{success:false,error:'未知接口'}"))
            {
                var progress = new List<int>();
                // The callback collects each reported percentage; the last one must be 100.
                var r = await OfflineSyncService.ExchangeAsync(7, pr => progress.Add(pr.Percent));
                Assert.True(r.Ok, r.Message);
                // Three products over two pages, two all-store price rows, and two payment
                // methods, the one marked disabled included.
                Assert.Equal("交换完成：商品 3 条，零售价 2 行，付款方式 2 条", r.Message);
                Assert.Equal(100, progress.Last());
                // 离线收银读回的正是 product_id / category_id / retail_price
                Assert.Equal(new[] { "1 可乐 4 3.5", "2 雪碧 0 3", "3 芬达 0 3.2" }, OfflineStore.GetProducts().Select(j =>
                    $"{ApiHelper.SafeGetInt(j, "product_id")} {j["name"]} {ApiHelper.SafeGetInt(j, "category_id")} {ApiHelper.SafeGetDecimal(j, "retail_price")}"));
                // Store 7's price for product 1 comes from the all-store list (3.8), not the
                // product page's 3.5.
                Assert.Equal(3.8m, OfflineStore.GetStorePriceMap(7)[1]);
                Assert.Equal(2, OfflineStore.GetPaymentMethods().Count);
                // The customerId from the versions reply becomes the locked customer id.
                Assert.Equal("C001", OfflineStore.GetMeta("locked_customer_id"));
                Assert.Equal("p1", OfflineStore.GetMeta("sync_ver_products"));
                var scanPay = JObject.Parse(OfflineStore.GetMeta("scanpay_config"));
                // " YeePay " is stored trimmed and in lower case.
                Assert.Equal("yeepay", scanPay.Value<string>("channel"));
                Assert.Equal("10086001234", scanPay.Value<string>("merchantNo"));
                Assert.True(OfflineSyncService.HasOfflineData);

                int before = api.Requests.Count;
                // With unchanged versions and no progress callback, only the versions call is made
                // and the result is Skipped.
                var again = await OfflineSyncService.ExchangeAsync(7, null);
                Assert.True(again.Skipped);
                Assert.Equal(new[] { "GET /api/sync/versions " }, api.Requests.Skip(before));
            }
        }

        // 交换的出错路径：商户号与本机锁定的不一致即停；商品返回 0 条时保留本地商品、不记版本，下次再下；零售价中途出错保留旧价
        [Fact]
        public async Task Exchange_StopsOnMerchantMismatchOrEmptyProducts()
        {
            await DrainPending();
            // Seeds an old product and version so the test can see that both survive the failed
            // exchanges.
            OfflineStore.ReplaceProducts(new[] { JObject.Parse("{product_id:5,name:'旧货'}") });
            OfflineStore.SetMeta("sync_ver_products", "old");
            OfflineStore.SetMeta("locked_customer_id", "C001");
            // The versions reply names customer C999 while C001 is locked; the failure message
            // mentions both.
            using (new FakeBackend((m, p, b) => p.StartsWith("/api/sync/versions") ? "{success:true,products:'new',customerId:'C999'}" : "{total:0,data:[]}"))
            {
                var r = await OfflineSyncService.ExchangeAsync(7, null);
                Assert.False(r.Ok);
                Assert.Contains("C999", r.Message);
                Assert.Contains("C001", r.Message);
            }
            OfflineStore.SetMeta("locked_customer_id", "");
            // With the lock cleared, the product list returns total 0 and no rows, which fails the
            // exchange with exactly this message.
            using (new FakeBackend((m, p, b) => p.StartsWith("/api/sync/versions") ? "{success:true,products:'new'}" : "{total:0,data:[]}"))
            {
                var r = await OfflineSyncService.ExchangeAsync(7, null);
                Assert.False(r.Ok);
                Assert.Equal("商品返回 0 条", r.Message);
            }
            // The old product and the old version remain, so the next exchange will download the
            // products again.
            Assert.Equal("旧货", OfflineStore.GetProducts().Single().Value<string>("name"));
            Assert.Equal("old", OfflineStore.GetMeta("sync_ver_products"));

            // 零售价第二页出错：本地零售价原样保留，不留半张表
            OfflineStore.ClearStorePrices();
            // Seeds one price row for store 7, product 1, at 3.8.
            OfflineStore.AppendStorePrices(new[] { JObject.Parse("{productId:1,storeId:7,retailPrice:3.8}") });
            OfflineStore.SetMeta("sync_ver_prices", "");
            // The products version "old" matches the stored one, so only prices download. Page 1
            // succeeds with price 9, and page 2 fails.
            using (new FakeBackend((m, p, b) => p.StartsWith("/api/sync/versions") ? "{success:true,products:'old',prices:'r2'}"
                : p.Contains("page=1&") ? "{success:true,total:2,rows:[{productId:1,storeId:7,retailPrice:9}]}" : "{success:false,error:'第二页失败'}"))
                Assert.False((await OfflineSyncService.ExchangeAsync(7, null)).Ok);
            // 3.8 survives, so page 1's price of 9 never replaced the stored row.
            Assert.Equal(3.8m, OfflineStore.GetStorePriceMap(7)[1]);
        }
    }
}
