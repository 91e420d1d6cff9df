/*
 * Computes the money for a store retail return and routes it back through the sale's original
 * payment methods. ComputeRefundAmount prices the returned quantities from the sold lines.
 * ComputeSplit divides that amount across the sale's payment codes into a RefundSplit. The split
 * then feeds BuildPayAmountsObject, RefundScanPartAsync (which calls the scan-pay refund API and
 * polls it) and BuildResultMessage. Everything is static and shares no state, so only the values
 * passed between calls connect them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalraNix.Client.WPF.Services
{
    /// <summary>
    /// 门店零售退货：原路退款（扫码、余额、会员各账户）。
    /// </summary>
    public static class RefundHelper
    {
        /// <summary>
        /// Null becomes empty before NormalizeScanPayCode runs. A bare "special" is then renamed to
        /// "special_balance", the key ComputeSplit's switch recognises.
        /// </summary>
        public static string NormalizePayCode(string code)
        {
            code = PaymentMethodNames.NormalizeScanPayCode(code ?? "");
            if (code == "special") return "special_balance";
            return code;
        }

        /// <summary>
        /// Returns the ratio of what was actually receivable to the line subtotal, e.g. 90 / 100 =
        /// 0.9. If either value is at or below 0.0001 it returns 1.0, which also avoids dividing by
        /// zero.
        /// </summary>
        public static double ComputeFactor(double refReceivable, double origSubtotal)
        {
            if (refReceivable > 0.0001 && origSubtotal > 0.0001)
                return refReceivable / origSubtotal;
            return 1.0;
        }

        /// <summary>
        /// Returns 0 for null or empty input. Otherwise it sums absolute quantity and subtotal per
        /// productId. Lines with a missing or non-positive id are skipped, and repeated ids are
        /// merged.
        /// </summary>
        public static double ComputeRefundAmount(JArray items, IDictionary<int, double> returnQty, double refReceivable)
        {
            if (items == null || items.Count == 0 || returnQty == null || returnQty.Count == 0)
                return 0;

            var soldQu = new Dictionary<int, double>();
            var soldSub = new Dictionary<int, double>();
            foreach (JToken it in items)
            {
                int pid = it.Value<int?>("productId") ?? 0;
                if (pid <= 0) continue;
                double q = Math.Abs(it.Value<double?>("quantity") ?? 0);
                double sub = Math.Abs(it.Value<double?>("subtotal") ?? 0);
                soldQu[pid] = (soldQu.ContainsKey(pid) ? soldQu[pid] : 0) + q;
                soldSub[pid] = (soldSub.ContainsKey(pid) ? soldSub[pid] : 0) + sub;
            }

            double origSubtotal = soldSub.Values.Sum();
            // A sale whose line subtotals sum to about zero has nothing to prorate, so no refund
            // is computed.
            if (origSubtotal <= 0.0001) return 0;

            double factor = ComputeFactor(refReceivable, origSubtotal);
            double total = 0;
            foreach (var kv in returnQty)
            {
                // Returned quantities are taken as absolute values, so a negative count prices the
                // same as a positive one.
                double retQty = Math.Abs(kv.Value);
                if (retQty <= 1e-6) continue;
                double sQty;
                // Products that were not on the sale, or that sold zero units, add nothing.
                if (!soldQu.TryGetValue(kv.Key, out sQty) || sQty <= 1e-6) continue;
                double sSub;
                if (!soldSub.TryGetValue(kv.Key, out sSub)) continue;
                // Each line refunds the returned share of its own subtotal, scaled by the
                // receivable factor. Example: 4 units sold for 100, factor 0.9; returning 2 gives
                // 100 × 0.5 × 0.9 = 45, and returning 6 is capped at 4, giving 90.
                double retQtyAligned = Math.Min(retQty, sQty);
                total += sSub * (retQtyAligned / sQty) * factor;
            }

            total = Math.Round(total, 2);
            // The rounded total never exceeds the receivable, but only when a positive receivable
            // was given.
            if (refReceivable > 0.0001 && total > refReceivable)
                total = refReceivable;
            return total;
        }

        /// <summary>原路返回金额按销售单各支付方式比例分摊</summary>
        public static RefundSplit ComputeSplit(JArray payments, double refundAmount, string fallbackPayCode = "cash")
        {
            // The refund is made positive and rounded to cents. At or below 0.005 the split
            // returns with an empty ByCode and all amounts zero.
            var split = new RefundSplit { RefundAmount = Math.Round(Math.Abs(refundAmount), 2) };
            if (split.RefundAmount <= 0.005) return split;

            var byCode = new Dictionary<string, double>();
            double origPaid = 0;
            if (payments != null)
            {
                foreach (JToken p in payments)
                {
                    // Payments are grouped by normalised code. Entries with an empty code or an
                    // amount of 0.005 or less are ignored.
                    string code = NormalizePayCode(p.Value<string>("code") ?? "");
                    double amt = Math.Abs(p.Value<double?>("amount") ?? 0);
                    if (string.IsNullOrEmpty(code) || amt <= 0.005) continue;
                    byCode[code] = byCode.ContainsKey(code) ? byCode[code] + amt : amt;
                    origPaid += amt;
                }
            }

            // With no usable payment, the whole refund is assigned to the normalised fallback
            // code, "cash" unless another is passed.
            if (byCode.Count == 0)
            {
                byCode[NormalizePayCode(fallbackPayCode)] = split.RefundAmount;
                origPaid = split.RefundAmount;
            }

            // When the refund is within 0.02 of the total paid, each code gets back exactly what
            // it paid. The ByCode sum can therefore differ slightly from RefundAmount.
            if (Math.Abs(origPaid - split.RefundAmount) < 0.02)
            {
                foreach (var kv in byCode)
                    split.ByCode[kv.Key] = Math.Round(kv.Value, 2);
            }
            else
            {
                // Each code gets its proportional share, rounded to cents. The rounding remainder
                // goes to the last code enumerated. Example: three payments of 10 and a refund of
                // 10 give 3.33 each, then the last becomes 3.34.
                double allocated = 0;
                string lastCode = null;
                foreach (var kv in byCode)
                {
                    lastCode = kv.Key;
                    double v = Math.Round(kv.Value / origPaid * split.RefundAmount, 2);
                    split.ByCode[kv.Key] = v;
                    allocated += v;
                }
                if (lastCode != null)
                    split.ByCode[lastCode] = Math.Round(split.ByCode[lastCode] + (split.RefundAmount - allocated), 2);
            }

            // Codes outside these five stay only in ByCode and count toward neither HasAutoRefund
            // nor HasCashRefund.
            foreach (var kv in split.ByCode)
            {
                switch (kv.Key)
                {
                    case "scan": split.ScanAmount += kv.Value; break;
                    case "cash": split.CashAmount += kv.Value; break;
                    case "balance": split.BalanceAmount += kv.Value; break;
                    case "special_balance": split.SpecialBalanceAmount += kv.Value; break;
                    case "points": split.PointsAmount += kv.Value; break;
                }
            }
            return split;
        }

        /// <summary>
        /// Produces one property per payment code with its rounded amount, skipping near-zero
        /// amounts. When an override is supplied, the "scan" key is renamed to it. A null split
        /// yields an empty object.
        /// </summary>
        public static JObject BuildPayAmountsObject(RefundSplit split, string scanCodeOverride = "")
        {
            var o = new JObject();
            if (split == null) return o;
            foreach (var kv in split.ByCode)
            {
                if (Math.Abs(kv.Value) <= 0.005) continue;
                string key = kv.Key;
                if (key == "scan" && !string.IsNullOrEmpty(scanCodeOverride))
                    key = scanCodeOverride;
                o[key] = Math.Round(kv.Value, 2);
            }
            return o;
        }

        /// <summary>
        /// Returns the transactionNo of the first scan payment that has a non-empty one. Otherwise
        /// it returns the fallback, with null turned into "".
        /// </summary>
        public static string FindScanTransactionNo(JArray payments, string fallbackYeepayNo = "")
        {
            if (payments != null)
            {
                foreach (JToken p in payments)
                {
                    if (NormalizePayCode(p.Value<string>("code") ?? "") != "scan") continue;
                    string tx = p.Value<string>("transactionNo") ?? "";
                    if (!string.IsNullOrEmpty(tx)) return tx;
                }
            }
            return fallbackYeepayNo ?? "";
        }

        /// <summary>
        /// Result pairs success with a message. An amount of 0.005 or less succeeds immediately
        /// without any network call.
        /// </summary>
        public static async Task<KeyValuePair<bool, string>> RefundScanPartAsync(double scanAmount, string orderNo, string uniqueOrderNo, int storeId)
        {
            if (scanAmount <= 0.005)
                return new KeyValuePair<bool, string>(true, "");

            try
            {
                var body = new JObject
                {
                    ["orderNo"] = orderNo ?? "",
                    ["uniqueOrderNo"] = uniqueOrderNo ?? "",
                    ["refundAmount"] = Math.Round(scanAmount, 2),
                    ["reason"] = "零售退货退款",
                    ["storeId"] = storeId
                };
                // A failed post or non-JSON response throws into the outer catch, which reports
                // failure with the exception text.
                string resp = await ApiHelper.PostAsync("/api/scan-pay/refund", body.ToString());
                var result = JObject.Parse(resp);
                if (!(result.Value<bool?>("success") ?? false))
                    return new KeyValuePair<bool, string>(false, result.Value<string>("errorMsg") ?? result.Value<string>("message") ?? result.Value<string>("error") ?? "退款请求失败");
                if (result.Value<bool?>("refundSuccess") ?? false)
                    return new KeyValuePair<bool, string>(true, "已原路退回");
                // While the channel is still processing, refund-query is polled up to 10 times, 3
                // seconds apart (about 30 seconds). An exception in one poll is swallowed and
                // polling continues.
                if (result.Value<bool?>("processing") ?? false)
                {
                    string refundRequestId = result.Value<string>("refundRequestId") ?? "";
                    for (int i = 0; i < 10; i++)
                    {
                        await System.Threading.Tasks.Task.Delay(3000);
                        try
                        {
                            var q = new JObject { ["refundRequestId"] = refundRequestId, ["storeId"] = storeId, ["orderNo"] = orderNo ?? "" };
                            var qr = JObject.Parse(await ApiHelper.PostAsync("/api/scan-pay/refund-query", q.ToString()));
                            if (qr.Value<bool?>("refundSuccess") ?? false)
                                return new KeyValuePair<bool, string>(true, "已原路退回");
                            string st = qr.Value<string>("refundStatus") ?? "";
                            if (st == "REFUND_FAIL" || st == "FAIL")
                                return new KeyValuePair<bool, string>(false, "通道退款失败，请人工处理");
                        }
                        catch { }
                    }
                    // Running out of polls without a definite answer still counts as success, with
                    // a message saying the refund is pending.
                    return new KeyValuePair<bool, string>(true, "已提交，退款处理中，请稍后在扫码交易记录中确认");
                }
                // A successful response that reports neither completion nor processing is treated
                // as accepted.
                return new KeyValuePair<bool, string>(true, "退款已受理");
            }
            catch (Exception ex)
            {
                return new KeyValuePair<bool, string>(false, ex.Message);
            }
        }

        /// <summary>
        /// Any exception becomes an object with success false and the error text, so callers always
        /// receive a JObject.
        /// </summary>
        public static async Task<JObject> SubmitReturnAsync(JObject body)
        {
            try
            {
                string resp = await ApiHelper.PostAsync("/api/retail-returns", body.ToString());
                return JObject.Parse(resp);
            }
            catch (Exception ex)
            {
                return new JObject { ["success"] = false, ["error"] = ex.Message };
            }
        }

        /// <summary>
        /// Builds newline-separated lines, beginning with the return number. Money uses two
        /// decimals and points use none. Each amount line appears only above 0.005, and scanMsg is
        /// appended in full-width parentheses.
        /// </summary>
        public static string BuildResultMessage(string returnNo, RefundSplit split, JObject refundInfo, string scanMsg = null)
        {
            var sb = new StringBuilder();
            sb.Append("退货单号：").Append(returnNo ?? "");
            if (split != null)
            {
                sb.Append("\n本次退款：¥").Append(split.RefundAmount.ToString("F2"));
                if (split.ScanAmount > 0.005)
                    sb.Append("\n扫码原路退回：¥").Append(split.ScanAmount.ToString("F2")).Append(string.IsNullOrEmpty(scanMsg) ? "" : "（" + scanMsg + "）");
                if (split.CashAmount > 0.005)
                    sb.Append("\n现金退款：¥").Append(split.CashAmount.ToString("F2")).Append("（请直接退现金给顾客）");
            }
            if (refundInfo != null)
            {
                // Missing refundInfo fields count as zero and produce no line.
                double bal = refundInfo.Value<double?>("balanceBack") ?? 0;
                double sp = refundInfo.Value<double?>("specialBalanceBack") ?? 0;
                double pb = refundInfo.Value<double?>("pointsBack") ?? 0;
                double pd = refundInfo.Value<double?>("pointsDeduct") ?? 0;
                if (bal > 0.005) sb.Append("\n已退回会员储值余额：¥").Append(bal.ToString("F2"));
                if (sp > 0.005) sb.Append("\n已退回会员专项余额：¥").Append(sp.ToString("F2"));
                if (pb > 0.005) sb.Append("\n已退还抵扣积分：").Append(pb.ToString("F0"));
                if (pd > 0.005) sb.Append("\n已扣回获得积分：").Append(pd.ToString("F0"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// ByCode holds the per-code amounts. ComputeSplit fills the typed totals from it, and
        /// setting a typed total afterwards does not change ByCode.
        /// </summary>
        public class RefundSplit
        {
            public double RefundAmount { get; set; }
            public Dictionary<string, double> ByCode = new Dictionary<string, double>();
            public double ScanAmount { get; set; }
            public double CashAmount { get; set; }
            public double BalanceAmount { get; set; }
            public double SpecialBalanceAmount { get; set; }
            public double PointsAmount { get; set; }
            /// <summary>
            /// Cash is excluded here because it is handed back by hand; HasCashRefund reports it
            /// separately.
            /// </summary>
            public bool HasAutoRefund => ScanAmount + BalanceAmount + SpecialBalanceAmount + PointsAmount > 0.005;
            public bool HasCashRefund => CashAmount > 0.005;
            /// <summary>
            /// Joins "display name:amount" pairs with semicolons, skipping near-zero amounts, and
            /// returns "" when ByCode is empty.
            /// </summary>
            public string Summary
            {
                get
                {
                    if (ByCode.Count == 0) return "";
                    var parts = new List<string>();
                    foreach (var kv in ByCode)
                    {
                        if (Math.Abs(kv.Value) <= 0.005) continue;
                        parts.Add((PaymentMethodNames.GetName(kv.Key)) + ":" + kv.Value.ToString("F2"));
                    }
                    return string.Join(";", parts);
                }
            }
        }
    }
}
