/*
 * Keeps a local offline store in step with the server and sends locally saved orders back up.
 * ExchangeAsync is the main path: it uploads pending orders through UploadPendingAsync, reads the
 * server's table versions, checks the locked customer id, and downloads only the tables whose
 * version differs. It saves the new versions only after every required step succeeds. SyncAsync is
 * a plainer full download that runs SyncOne for each endpoint and SyncScanPayConfig even when
 * earlier steps fail. The payment channel snapshot that SyncScanPayConfig saves under the
 * scanpay_config meta key is later read by LoadScanPayConfigIntoLocalService, and upload progress
 * is shared through static properties plus an event.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalraNix.Client.WPF.Services
{
    /// <summary>
    /// 基础数据下载与离线单补传：
    /// 分类 / 商品价格 / 付款方式 / 收款通道，各接口依次下载，
    /// 每项单独记一条传输记录。
    /// </summary>
    public static class OfflineSyncService
    {
        /// <summary>
        /// Timeout argument for SyncOne and the version request; paged downloads pass 60000, the
        /// payment channel call 15000 and order posts 20000.
        /// </summary>
        private const int SyncTimeout = 30000;

        /// <summary>上次同步时间（菜单展示用）</summary>
        public static string LastSyncAt => OfflineStore.GetMeta("last_sync_at", "");

        /// <summary>本地是否已有可用的商品数据</summary>
        public static bool HasOfflineData => OfflineStore.CountTable("offline_products") > 0;

        /// <summary>
        /// 把接口返回解析成 JObject 数组。
        /// 返回壳可能是数组 / { data: [...] } / { rows: [...] }，统一兼容，避免某接口壳不一致就下 0 条。
        /// </summary>
        private static List<JObject> ParseArray(string json)
        {
            // Every failure path returns this empty list rather than null, so callers can always
            // read Count.
            var list = new List<JObject>();
            // Blank or whitespace input gives an empty list without attempting a parse.
            if (string.IsNullOrWhiteSpace(json)) return list;
            try
            {
                // Malformed JSON throws here and is swallowed by the empty catch below, so callers
                // see 0 rows instead of an exception.
                var token = JToken.Parse(json);
                if (token is JObject obj)
                {
                    // The first array found wins, in the order data, rows, items; for example {
                    // rows: [...], items: [...] } yields the rows. An object without any of the
                    // three gives an empty list.
                    var data = obj["data"] as JArray ?? obj["rows"] as JArray ?? obj["items"] as JArray;
                    if (data != null) token = data;
                    else return list;
                }
                // A bare top-level array is used as is; any other token type (string, number)
                // falls through and gives an empty list.
                if (token is JArray arr)
                {
                    // Only object elements are kept, so [{...}, 5, null] gives one row.
                    foreach (var t in arr)
                        if (t is JObject o) list.Add(o);
                }
            }
            catch { }
            // The list is filled element by element, so an exception partway through could in
            // principle leave earlier rows in place.
            return list;
        }

        /// <summary>
        /// Outcome of one download step; Error is the message shown to the user, and Count is 0 on
        /// every failure.
        /// </summary>
        private struct SyncResult { public bool Ok; public int Count; public string Error; }

        /// <summary>单项下载：一个独立接口 + 一条传输记录</summary>
        private static async System.Threading.Tasks.Task<SyncResult> SyncOne(
            string url, Action<List<JObject>> write, string name)
        {
            // Each call opens its own transfer log entry, and every return path marks it Done or
            // Fail before it is disposed.
            using (var step = TransferLog.Begin("下载", name))
            {
                try
                {
                    var resp = await ApiHelper.GetAsync(url, SyncTimeout);
                    var list = ParseArray(resp);
                    // An empty result counts as failure and write is never called, so this method
                    // does not touch the local table in that case.
                    if (list.Count == 0)
                    {
                        step.Fail("服务端返回 0 条（可能无权限/门店无数据）");
                        return new SyncResult { Ok = false, Count = 0, Error = "返回 0 条" };
                    }
                    // Exceptions thrown by the write callback are caught below just like network
                    // errors and are reported as a failed step.
                    write(list);
                    step.Done(list.Count + " 条");
                    return new SyncResult { Ok = true, Count = list.Count, Error = "" };
                }
                catch (Exception ex)
                {
                    step.Fail(ex.Message);
                    // Network, parse and write errors all end up here with Ok false; callers
                    // decide whether that stops the whole process.
                    return new SyncResult { Ok = false, Count = 0, Error = ex.Message };
                }
            }
        }
        /// <summary>
        /// Snapshot handed to the progress callback. Each report is a new object, and Percent rises
        /// through fixed points: 2, 4, 10, 12, 15, 15–40 for products, 40–90 for prices, 94, 97 and
        /// finally 100.
        /// </summary>
        public sealed class ExchangeProgress
        {
            public int Percent;
            public int Done;
            public int Total;
            public string Phase = "";     // 当前阶段（总进度条标题）
            public string Detail = "";    // 阶段内详情（"商品 300 / 500 条"）
            public string Line = "";      // 一个阶段完成后追加的一行文字
        }

        /// <summary>
        /// Returned to the caller on both success and failure; after an exception, Ok is false but
        /// counts set before the throw stay filled in.
        /// </summary>
        public sealed class ExchangeResult
        {
            public bool Ok;
            public bool Skipped;          // 版本一致，本次跳过下载
            public string Message = "";
            public int Products, Prices, Payments;
            public int UploadOk, UploadFail;
        }


        /// <summary>
        /// 交换（替换原「下载」）。三步：
        ///  1. 上行：先补传本机离线单；
        ///  2. 比对：拉服务端各表版本（/api/sync/versions），与本机保存值比对，一致则跳过；
        ///  3. 下行：只下载有变化的表。失败任一环节都不回写版本号，下次继续补。
        /// </summary>
        public static async System.Threading.Tasks.Task<ExchangeResult> ExchangeAsync(
            int storeId, Action<ExchangeProgress> report)
        {
            // Initialises the local store before any meta is read or written.
            OfflineStore.Init();
            var result = new ExchangeResult();
            // Exceptions thrown by the callback are swallowed so UI errors cannot abort the
            // exchange.
            void send(ExchangeProgress p) { try { report?.Invoke(p); } catch { } }

            // One batch entry covers the whole exchange; the nested SyncOne and SyncScanPayConfig
            // calls add entries of their own.
            using (var batch = TransferLog.Begin("交换", "离线数据（门店 " + storeId + "）"))
            {
                try
                {
                    // ---------- 1. 上行：补传离线单 ----------
                    send(new ExchangeProgress { Phase = "上行：补传离线单", Detail = "检查本机待上传单…", Percent = 2 });
                    // Upload failures do not stop the exchange; their counts are only reported. If
                    // an upload is already running, UploadPendingAsync returns (0, 0, busy
                    // message), and that message is appended to the Line text.
                    int pending = OfflineStore.GetPendingCount();
                    if (pending > 0)
                    {
                        send(new ExchangeProgress { Phase = "上行：补传离线单", Detail = "待上传 " + pending + " 单", Percent = 4 });
                        var up = await UploadPendingAsync();
                        result.UploadOk = up.Item1; result.UploadFail = up.Item2;
                        send(new ExchangeProgress
                        {
                            Phase = "上行：补传离线单",
                            Detail = "成功 " + up.Item1 + " 单" + (up.Item2 > 0 ? "，失败 " + up.Item2 + " 单" : ""),
                            Percent = 10,
                            Line = "离线单：成功 " + up.Item1 + " 单，失败 " + up.Item2 + " 单" + (string.IsNullOrEmpty(up.Item3) ? "" : "（" + up.Item3 + "）")
                        });
                    }
                    else
                    {
                        send(new ExchangeProgress { Phase = "上行：补传离线单", Detail = "没有待上传单", Percent = 10 });
                    }

                    // ---------- 2. 比对版本 ----------
                    send(new ExchangeProgress { Phase = "比对数据版本", Detail = "读取服务端版本…", Percent = 12 });
                    // If this request fails or success is not true, control jumps to the catch
                    // block, so no table is downloaded and no version is saved.
                    var vJson = JObject.Parse(await ApiHelper.GetAsync("/api/sync/versions", SyncTimeout));
                    if (vJson.Value<bool?>("success") != true)
                        throw new InvalidOperationException(vJson.Value<string>("error") ?? "版本接口返回失败");
                    string vProducts = vJson.Value<string>("products") ?? "";
                    string vPrices = vJson.Value<string>("prices") ?? "";
                    string vPayments = vJson.Value<string>("payments") ?? "";

                    // 商户锁定校验：本机锁定的商户号与服务端不一致 → 拒绝交换
                    string serverCust = (vJson.Value<string>("customerId") ?? "").Trim();
                    // An empty value on either side skips the check, so a server that returns no
                    // customerId is never rejected and never locked.
                    string localCust = OfflineStore.GetMeta("locked_customer_id", "");
                    if (!string.IsNullOrEmpty(localCust) && !string.IsNullOrEmpty(serverCust)
                        && !string.Equals(localCust, serverCust, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("当前连接的商户号（" + serverCust + "）与本机锁定的商户号（" + localCust + "）不一致，已停止交换。");
                    // 首次交换时把服务端商户号写进本机锁定
                    if (string.IsNullOrEmpty(localCust) && !string.IsNullOrEmpty(serverCust))
                        OfflineStore.SetMeta("locked_customer_id", serverCust);

                    // Versions are compared as exact ordinal strings; any difference from the
                    // stored value, including case, counts as a change.
                    bool productsChanged = !string.Equals(vProducts, OfflineStore.GetMeta("sync_ver_products", ""), StringComparison.Ordinal);
                    bool pricesChanged   = !string.Equals(vPrices,   OfflineStore.GetMeta("sync_ver_prices", ""), StringComparison.Ordinal);
                    bool paymentsChanged = !string.Equals(vPayments, OfflineStore.GetMeta("sync_ver_payments", ""), StringComparison.Ordinal);
                    // A missing saved payment channel config forces a full pass even when all
                    // three versions match.
                    bool needScanPay     = string.IsNullOrEmpty(OfflineStore.GetMeta("scanpay_config", ""));

                    send(new ExchangeProgress
                    {
                        Phase = "比对数据版本",
                        Detail = "商品" + (productsChanged ? "有变化" : "无变化") + "，价格" + (pricesChanged ? "有变化" : "无变化")
                               + "，付款方式" + (paymentsChanged ? "有变化" : "无变化"),
                        Percent = 15,
                        Line = "版本：" + (productsChanged || pricesChanged || paymentsChanged || needScanPay ? "需要更新" : "全部最新（跳过）")
                    });

                    // Skip path: only the sync time and store are refreshed; no table or version
                    // key is touched.
                    if (!productsChanged && !pricesChanged && !paymentsChanged && !needScanPay)
                    {
                        OfflineStore.SetMeta("last_sync_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        OfflineStore.SetMeta("last_sync_store", storeId.ToString());
                        result.Ok = true; result.Skipped = true;
                        result.Message = "数据已是最新，无需交换";
                        send(new ExchangeProgress { Phase = "完成", Detail = result.Message, Percent = 100 });
                        batch.Done("版本一致，跳过");
                        return result;
                    }

                    // ---------- 3. 下行：只下有变化的 ----------
                    // 商品：每页 500 条，循环分页直到把 total 条拉完
                    if (productsChanged)
                    {
                        // All pages are gathered in memory, then written with a single
                        // ReplaceProducts call, so a failure on any page leaves the local product
                        // table as it was.
                        var pageRows = new List<JObject>();
                        int page = 1, total = 0, got = 0;
                        do
                        {
                            // Pages of 500 rows; the loop condition caps this at 200 pages, i.e.
                            // 100,000 rows.
                            var resp = await ApiHelper.GetAsync("/api/store-prices?storeId=" + storeId + "&page=" + page + "&pageSize=500", 60000);
                            var jo = JObject.Parse(resp);
                            var list = ParseArray(resp);
                            // Without a total field the page's own row count is used, so got
                            // reaches total after the first page and only one page is fetched.
                            total = jo.Value<int?>("total") ?? list.Count;
                            foreach (var r in list) pageRows.Add(r);
                            got += list.Count;
                            send(new ExchangeProgress { Phase = "下行：商品", Detail = got + " / " + total + " 条",
                                                        Percent = 15 + (int)(25.0 * Math.Min(1, total <= 0 ? 1 : (double)got / total)), Done = got, Total = total });
                            // An empty page ends the loop even if total says more rows exist.
                            if (list.Count == 0) break;
                            page++;
                        } while (got < total && page <= 200);
                        // Throwing here skips saving sync_ver_products, so the next exchange tries
                        // the products again.
                        if (pageRows.Count == 0) throw new InvalidOperationException("商品返回 0 条");
                        OfflineStore.ReplaceProducts(pageRows);
                        result.Products = pageRows.Count;
                        pageRows.Clear();
                        send(new ExchangeProgress { Phase = "下行：商品", Detail = "已写入 " + result.Products + " 条", Percent = 40, Line = "商品：" + result.Products + " 条" });
                    }

                    // 价格：整张分页下发，版本号没变就不下载
                    if (pricesChanged)
                    {
                        // All price pages are fetched before the table is cleared. If a page
                        // throws, the existing table is kept, and the next exchange downloads
                        // it again because sync_ver_prices was not saved.
                        var priceRows = new List<JObject>();
                        // Counters for this block; total is refreshed from each page.
                        int p = 1, total = 0, written = 0;
                        do
                        {
                            // Price pages hold 5000 rows, capped at 2000 pages by the loop
                            // condition.
                            var resp = await ApiHelper.GetAsync("/api/sync/store-prices?page=" + p + "&pageSize=5000", 60000);
                            var jo = JObject.Parse(resp);
                            // Every page is checked for success; one failed page aborts the
                            // exchange before the table is cleared.
                            if (jo.Value<bool?>("success") != true)
                                throw new InvalidOperationException(jo.Value<string>("error") ?? "价格接口返回失败");
                            var rows = ParseArray(resp);
                            total = jo.Value<int?>("total") ?? rows.Count;
                            if (rows.Count == 0) break;
                            priceRows.AddRange(rows);
                            send(new ExchangeProgress { Phase = "下行：门店零售价", Detail = priceRows.Count + " / " + total + " 行",
                                                        Percent = 40 + (int)(50.0 * Math.Min(1, total <= 0 ? 1 : (double)priceRows.Count / total)), Done = priceRows.Count, Total = total });
                            p++;
                        } while (priceRows.Count < total && p <= 2000);
                        // Unlike products, zero price rows do not throw: the table is cleared and
                        // Prices ends up as 0.
                        OfflineStore.ClearStorePrices();
                        // written takes the count returned by AppendStorePrices rather than the
                        // number of rows downloaded.
                        if (priceRows.Count > 0) written = OfflineStore.AppendStorePrices(priceRows);
                        result.Prices = written;
                        send(new ExchangeProgress { Phase = "下行：门店零售价", Detail = "已写入 " + written + " 行", Percent = 90, Line = "门店零售价：" + written + " 行" });
                    }

                    if (paymentsChanged)
                    {
                        // Payment methods come from one unpaged request; an empty or failed result
                        // stops the exchange with its error text.
                        var rs = await SyncOne("/api/payment-methods", OfflineStore.ReplacePaymentMethods, "付款方式");
                        if (!rs.Ok) throw new InvalidOperationException("付款方式同步失败：" + rs.Error);
                        result.Payments = rs.Count;
                        send(new ExchangeProgress { Phase = "下行：付款方式", Detail = rs.Count + " 条", Percent = 94, Line = "付款方式：" + rs.Count + " 条" });
                    }

                    // 收款通道每次都拉，失败不终止交换，但要显示出来
                    var sp = await SyncScanPayConfig(storeId);
                    // A payment channel failure is only reported; the version keys below are still
                    // saved.
                    if (!sp.Ok)
                        send(new ExchangeProgress { Phase = "下行：收款通道", Detail = "未同步（" + sp.Error + "）", Percent = 97, Line = "收款通道：未同步（" + sp.Error + "）" });
                    else
                        send(new ExchangeProgress { Phase = "下行：收款通道", Detail = "已同步", Percent = 97, Line = "收款通道：已同步" });

                    // 只有前面环节都没有抛错才回写版本号与同步时间，任一失败下次继续补
                    if (productsChanged) OfflineStore.SetMeta("sync_ver_products", vProducts);
                    // Each version key is saved only for a table that was downloaded in this run,
                    // so unchanged tables keep their stored value.
                    if (pricesChanged)   OfflineStore.SetMeta("sync_ver_prices", vPrices);
                    if (paymentsChanged) OfflineStore.SetMeta("sync_ver_payments", vPayments);
                    OfflineStore.SetMeta("last_sync_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    // last_sync_store records which store's data now sits in the local tables.
                    OfflineStore.SetMeta("last_sync_store", storeId.ToString());

                    result.Ok = true;
                    result.Message = "交换完成：商品 " + result.Products + " 条，零售价 " + result.Prices + " 行，付款方式 " + result.Payments + " 条";
                    send(new ExchangeProgress { Phase = "完成", Detail = result.Message, Percent = 100 });
                    batch.Done(result.Message);
                    return result;
                }
                catch (Exception ex)
                {
                    // Earlier tables may already have been rewritten in this run, but no version
                    // key was saved, so the next exchange downloads them again.
                    result.Ok = false;
                    result.Message = ex.Message;
                    send(new ExchangeProgress { Phase = "失败", Detail = ex.Message, Percent = 100, Line = "失败：" + ex.Message });
                    // Every exception path closes the batch as failed and still returns a result
                    // instead of rethrowing.
                    batch.Fail(ex.Message);
                    return result;
                }
            }
        }

        /// <summary>
        /// 整包同步：
        /// 分类 / 商品价格 / 付款方式 / 收款通道，每个独立接口各写一条传输记录。
        /// 全部成功才刷新同步时间。
        /// </summary>
        public static async System.Threading.Tasks.Task<string> SyncAsync(int storeId)
        {
            // Unlike ExchangeAsync, this path never reads or writes the sync_ver_* keys and makes
            // no customer lock check.
            OfflineStore.Init();
            var parts = new List<string>();
            using (var batch = TransferLog.Begin("下载", "离线数据包（门店 " + storeId + "）"))
            {
                // allOk is combined with &= so every step still runs after a failure, and the
                // summary lists all four outcomes.
                bool allOk = true;

                var r1 = await SyncOne("/api/categories", OfflineStore.ReplaceCategories, "分类");
                parts.Add("分类" + (r1.Ok ? "√" : "×"));
                allOk &= r1.Ok;

                // A single unpaged request for products, unlike the 500-row paging used in
                // ExchangeAsync.
                var r2 = await SyncOne("/api/store-prices?storeId=" + storeId, OfflineStore.ReplaceProducts, "商品价格");
                // The product count comes from the local table after writing, not from r2.Count.
                parts.Add("商品" + (r2.Ok ? OfflineStore.CountTable("offline_products") + "条" : "×"));
                allOk &= r2.Ok;

                var r3 = await SyncOne("/api/payment-methods", OfflineStore.ReplacePaymentMethods, "付款方式");
                parts.Add("付款方式" + (r3.Ok ? "√" : "×"));
                allOk &= r3.Ok;

                var r4 = await SyncScanPayConfig(storeId);
                parts.Add("收款通道" + (r4.Ok ? "√" : "×"));
                allOk &= r4.Ok;

                // The parts are joined with a Chinese comma, giving text like
                // 分类√，商品120条，付款方式×，收款通道√.
                string summary = string.Join("，", parts);
                // The sync time is refreshed only when all four steps succeeded; otherwise the log
                // says so and the old time stays.
                if (allOk)
                {
                    OfflineStore.SetMeta("last_sync_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    OfflineStore.SetMeta("last_sync_store", storeId.ToString());
                    batch.Done(summary);
                }
                else
                {
                    batch.Fail(summary + "（本次未刷新同步时间）");
                }
                return summary;
            }
        }

        /// <summary>按门店下载收款通道配置并存入本机（传输记录里商户号脱敏）。</summary>
        private static async System.Threading.Tasks.Task<SyncResult> SyncScanPayConfig(int storeId)
        {
            // Its own log entry, so this step shows separately inside either ExchangeAsync or
            // SyncAsync.
            using (var step = TransferLog.Begin("下载", "收款通道配置"))
            {
                try
                {
                    var jo = JObject.Parse(await ApiHelper.GetAsync("/api/scan-pay/resolve?storeId=" + storeId, 15000));
                    if (jo.Value<bool?>("success") != true)
                    {
                        // Error text is taken from error, then message, then a fixed fallback.
                        string e = jo.Value<string>("error") ?? jo.Value<string>("message") ?? "服务端返回 success=false";
                        step.Fail(e);
                        return new SyncResult { Ok = false, Error = e };
                    }
                    // The whitespace check below still rejects a blank merchant number.
                    string merchantNo = ScanPayLocalService.ReadResolve(jo, out string channel);
                    if (string.IsNullOrWhiteSpace(merchantNo))
                    {
                        step.Fail("服务端未配置收款商户号");
                        return new SyncResult { Ok = false, Error = "未配置商户号" };
                    }

                    // Compact snapshot with the channel, the merchant number and the time it was
                    // saved.
                    var snap = new JObject
                    {
                        ["channel"] = channel,
                        ["merchantNo"] = merchantNo,
                        ["syncAt"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                    };
                    // Stored under the key that ExchangeAsync checks to set needScanPay and that
                    // LoadScanPayConfigIntoLocalService reads back.
                    OfflineStore.SetMeta("scanpay_config", snap.ToString(Formatting.None));
                    // Only the masked merchant number goes into the transfer log.
                    step.Done(channel + " " + MaskMiddle(merchantNo));
                    return new SyncResult { Ok = true };
                }
                catch (Exception ex)
                {
                    step.Fail(ex.Message);
                    return new SyncResult { Ok = false, Error = ex.Message };
                }
            }
        }

        /// <summary>脱敏展示：保留首尾，中间打码</summary>
        private static string MaskMiddle(string s)
        {
            // Null or empty gives an empty string.
            if (string.IsNullOrEmpty(s)) return "";
            // Up to 8 characters keeps only the first two, e.g. "12345678" becomes "12****".
            if (s.Length <= 8) return s.Substring(0, 2) + "****";
            // Longer values keep four at each end, e.g. "1234567890" becomes "1234****7890".
            return s.Substring(0, 4) + "****" + s.Substring(s.Length - 4);
        }

        /// <summary>
        /// 把上次下载保存的收款通道配置灌进本地收款服务。
        /// 启动时不依赖联网：本机只要保存过配置就能用；换了支付方式 / 商户号后下次下载会自动覆盖。
        /// </summary>
        public static bool LoadScanPayConfigIntoLocalService()
        {
            try
            {
                // Reads only local meta; no network call is made, so this works at startup while
                // offline.
                string raw = OfflineStore.GetMeta("scanpay_config", "");
                if (string.IsNullOrWhiteSpace(raw)) return false;
                var jo = JObject.Parse(raw);
                // A missing channel falls back to a fixed default, but a missing merchant number
                // makes the load fail.
                string channel = jo.Value<string>("channel") ?? "yeepay";
                string merchantNo = jo.Value<string>("merchantNo") ?? "";
                if (string.IsNullOrWhiteSpace(merchantNo)) return false;
                // Both static values are set only after validation passes, so a bad snapshot
                // leaves the current settings as they were.
                ScanPayLocalService.Channel = channel;
                ScanPayLocalService.MerchantNo = merchantNo;
                return true;
            }
            catch { return false; }
        }
        // ---------------------------------------------------------
        // 离线单补传（Flush）
        // ---------------------------------------------------------

        /// <summary>上传是否正在进行</summary>
        public static bool Uploading { get; private set; }

        /// <summary>
        /// Number of orders in the current upload batch, including ones that end up archived.
        /// </summary>
        public static int UploadTotal { get; private set; }
        /// <summary>
        /// Incremented once per order whether it was uploaded, failed or archived, so it reaches
        /// UploadTotal at the end of a full pass.
        /// </summary>
        public static int UploadDone { get; private set; }

        /// <summary>上传进度变化</summary>
        public static event Action UploadProgressChanged;

        /// <summary>
        /// Handler exceptions are swallowed so a broken subscriber cannot stop the upload loop.
        /// </summary>
        private static void RaiseUploadProgress()
        {
            try { UploadProgressChanged?.Invoke(); } catch { }
        }

        /// <summary>
        /// Holds the first failure reason of the last finished batch, and is cleared at the start
        /// of each new one.
        /// </summary>
        public static string LastUploadError { get; private set; } = "";

        /// <summary>
        /// 把全部待上传的离线单 POST /api/orders 补传。
        /// 内容不完整或已连续失败 5 次的单子归档，不再自动重试。
        /// 返回 (成功数, 失败数, 首个失败原因)。
        /// </summary>
        public static async System.Threading.Tasks.Task<Tuple<int, int, string>> UploadPendingAsync()
        {
            // Guard against overlapping runs; callers see zero successes and zero failures plus a
            // busy message.
            if (Uploading) return Tuple.Create(0, 0, "正在上传中，请稍候"); // busy 不算失败
            OfflineStore.Init();
            var pendings = OfflineStore.GetPendingOrders();
            if (pendings.Count == 0) return Tuple.Create(0, 0, "");

            // skipped counts archived orders; it shows up in the summary but is not in the
            // returned tuple.
            int ok = 0, fail = 0, skipped = 0;
            string firstError = "";
            // Progress state is reset and announced before any order is processed.
            Uploading = true;
            UploadTotal = pendings.Count;
            UploadDone = 0;
            LastUploadError = "";
            RaiseUploadProgress();
            // The batch label records how many orders were pending when the run started.
            using (var batch = TransferLog.Begin("上传", "待上传离线单 " + pendings.Count + " 单"))
            {
                try
                {
                foreach (var p in pendings)
                {
                    // ---------- 自卫：本地单据内容不可用 -> 直接归档，不发、不计入连续失败 ----------
                    string amountText = ""; // 金额取单据头 actualAmount/totalAmount
                    // data stays null unless the order must be archived, and then holds the
                    // reason.
                    string data = null;  // 不为空时即归档原因
                    try
                    {
                        var jd = JObject.Parse(p.Payload);
                        // The amount is used only for log text, taken from actualAmount or else
                        // totalAmount, e.g. 12.5 gives "12.50 元".
                        decimal? headAmt = jd.Value<decimal?>("actualAmount") ?? jd.Value<decimal?>("totalAmount");
                        if (headAmt != null) amountText = headAmt.Value.ToString("0.00") + " 元";
                        int jStoreId = jd.Value<int?>("storeId") ?? 0;
                        int jAccountId = jd.Value<int?>("accountId") ?? 0;
                        string jStoreName = jd.Value<string>("storeName") ?? "";
                        string jAccountName = jd.Value<string>("accountName") ?? "";
                        var jItems = jd["items"] as JArray;
                        // All six conditions must hold, and failing any one archives the order:
                        // positive storeId and accountId, non-blank names, and a non-empty items
                        // array.
                        if (jStoreId <= 0 || jAccountId <= 0 || string.IsNullOrWhiteSpace(jStoreName)
                            || string.IsNullOrWhiteSpace(jAccountName) || jItems == null || jItems.Count == 0)
                            data = "离线单内容不完整（缺门店/账号/商品明细），服务端不会接收，已归档不再重试";
                    }
                    catch (Exception pe) { data = "离线单内容无法解析，已归档不再重试：" + pe.Message; }

                    // Archived orders are never posted; they are logged as failed steps but
                    // counted in neither ok nor fail.
                    if (data != null)
                    {
                        OfflineStore.MarkSkipped(p.Id, data);
                        skipped++;
                        using (var step = TransferLog.Begin("上传", "离线单 " + p.OrderNo))
                            step.Fail(data);
                        UploadDone++;
                        RaiseUploadProgress();
                        continue;
                    }
                    // The content check runs first, so an incomplete order is archived for its
                    // content even if its retries are already exhausted.
                    if (p.RetryCount >= 5)
                    {
                        // 连续失败 5 次仍发不出去：归档停放
                        string reason = "已连续失败 " + p.RetryCount + " 次，停止自动重试（请从传输记录核对后手工处理）";
                        OfflineStore.MarkSkipped(p.Id, reason);
                        skipped++;
                        using (var step = TransferLog.Begin("上传", "离线单 " + p.OrderNo))
                            step.Fail(reason);
                        UploadDone++;
                        RaiseUploadProgress();
                        continue;
                    }

                    using (var step = TransferLog.Begin("上传", "离线单 " + p.OrderNo))
                    {
                        try
                        {
                            // The stored payload is posted as is; only success == true in the
                            // response marks the order as uploaded.
                            var resp = await ApiHelper.PostAsync("/api/orders", p.Payload, 20000);
                            var jr = JObject.Parse(resp);
                            if (jr.Value<bool?>("success") == true)
                            {
                                OfflineStore.MarkUploaded(p.Id);
                                ok++;
                                step.Done(amountText);
                            }
                            else
                            {
                                // Reason text is taken from error, then message, then a fixed
                                // fallback.
                                string reason = jr.Value<string>("error") ?? jr.Value<string>("message") ?? "服务端拒绝";
                                OfflineStore.MarkFailed(p.Id, reason);
                                // Only the first failure reason is kept for the returned tuple and
                                // the summary.
                                if (string.IsNullOrEmpty(firstError)) firstError = reason;
                                fail++;
                                step.Fail(reason + (string.IsNullOrEmpty(amountText) ? "" : "（" + amountText + "）"));
                            }
                        }
                        catch (Exception ex)
                        {
                            // A network or parse exception is recorded against that order, and the
                            // loop goes on to the next one.
                            OfflineStore.MarkFailed(p.Id, ex.Message);
                            if (string.IsNullOrEmpty(firstError)) firstError = ex.Message;
                            fail++;
                            step.Fail(ex.Message + (string.IsNullOrEmpty(amountText) ? "" : "（" + amountText + "）"));
                        }
                    }
                    // Reached for both posted outcomes; the archive paths advance the counter
                    // themselves before continue.
                    UploadDone++;
                    RaiseUploadProgress();
                }
                }
                finally
                {
                    // Runs even if an exception escapes the loop, so Uploading is always cleared
                    // and the batch is closed.
                    LastUploadError = firstError; Uploading = false;
                    // For example ok 3, fail 1, skipped 2 reports three successes, one failure,
                    // two archived and the first reason.
                    string summary = "成功 " + ok + " 单，失败 " + fail + " 单"
                        + (skipped > 0 ? "，归档 " + skipped + " 单（内容不完整或重试耗尽，不再自动重试）" : "")
                        + (fail > 0 && !string.IsNullOrEmpty(firstError) ? "，首个原因：" + firstError : "");
                    // The batch counts as failed only when some post failed; archived orders alone
                    // still close it as done.
                    if (fail > 0) batch.Fail(summary); else batch.Done(summary);
                    RaiseUploadProgress();
                }
            }
            // Not reached when an exception escapes the loop; in that case the exception
            // propagates after the finally block.
            return Tuple.Create(ok, fail, firstError);
        }
    }
}
