/*
 * Sends scan-to-pay charge and order-status requests straight to the payment gateway through the
 * YOP SDK client, and turns each reply into a small JObject with success, paySuccess, paying,
 * errorMsg and sometimes data.yeepayOrderNo. Channel and MerchantNo are static state shared by
 * every call: ApplyResolve fills them from a store resolve reply, and Pay sends nothing until
 * MerchantNo is set and Channel is "yeepay". Pay and Query both pass the SDK response to
 * ParseResponse, which logs the raw text through WriteDebug before classifying it. Exceptions from
 * building or sending a request are caught and returned as failure objects, not thrown.
 */
using System;
using System.IO;
using System.Timers;
using Newtonsoft.Json.Linq;

namespace TalraNix.Client.WPF.Services
{
    /// <summary>
    /// 收银线路离线直连易宝通道，加密/验签使用易宝 YOP SDK（SDK.yop.client）。
    /// </summary>
    public static class ScanPayLocalService
    {
        #region 易宝配置

        /// <summary>
        /// These three constants go, in the order app key, merchant private key, gateway public
        /// key, into every YopRequest that Pay and Query build.
        /// </summary>
        private const string APP_KEY = "YOUR_YOP_APP_KEY";

        private const string YEEPAY_PUBLIC_KEY = "YOUR_YEEPAY_PUBLIC_KEY";

        private const string MERCHANT_PRIVATE_KEY = "YOUR_MERCHANT_PRIVATE_KEY";

        /// <summary>支付通道</summary>
        public static string Channel { get; set; } = "yeepay";

        /// <summary>商户号（本地直连使用）</summary>
        public static string MerchantNo { get; set; } = "";

        #endregion

        /// <summary>是否已经拿到商户号（用于本地直连）</summary>
        public static bool Configured => !string.IsNullOrWhiteSpace(MerchantNo);

        /// <summary>读门店 /api/scan-pay/resolve 回复的通道与商户号：缺通道按易宝并转小写；商户号为空时读旧字段 yeepayMerchantNo。</summary>
        public static string ReadResolve(Newtonsoft.Json.Linq.JObject jo, out string channel)
        {
            // A missing or null channel falls back to "yeepay", and any value is trimmed and
            // lowercased, so " YeePay " becomes "yeepay".
            channel = (jo.Value<string>("channel") ?? "yeepay").Trim().ToLower();
            string merchantNo = (jo.Value<string>("merchantNo") ?? "").Trim();
            // The fallback value is returned untrimmed; for example {"merchantNo":"
            // ","yeepayMerchantNo":"M1"} trims the first to "" and so returns "M1".
            return string.IsNullOrEmpty(merchantNo) ? jo.Value<string>("yeepayMerchantNo") ?? "" : merchantNo; // 兼容旧字段
        }

        /// <summary>联网时用门店 resolve 回复填通道与商户号；回复里没有商户号则不动。</summary>
        public static bool ApplyResolve(Newtonsoft.Json.Linq.JObject jo)
        {
            string merchantNo = ReadResolve(jo, out string channel);
            // A missing or blank merchant number leaves both Channel and MerchantNo as they were,
            // so a reply without one never overwrites an earlier cached pair.
            if (string.IsNullOrWhiteSpace(merchantNo)) return false;
            // Channel is only replaced together with the merchant number, which keeps the two
            // cached values from the same reply.
            Channel = channel;
            MerchantNo = merchantNo;
            return true;
        }

        #region 收款（易宝 SDK 直连）

        /// <summary>直连收款。返回结果对象</summary>
        public static Newtonsoft.Json.Linq.JObject Pay(string orderNo, decimal amount, string authCode, string goodsName = "商品")
        {
            var result = new Newtonsoft.Json.Linq.JObject();
            try
            {
                // This is checked before the channel, so when both are missing the caller sees the
                // "log in online first" message.
                if (string.IsNullOrWhiteSpace(MerchantNo))
                {
                    result["success"] = false;
                    result["paySuccess"] = false;
                    result["errorMsg"] = "本机没有缓存支付通道商户号，请先联网登录一次";
                    return result;
                }
                // The comparison ignores case, so a Channel set directly as "YEEPAY" also passes.
                if (!string.Equals(Channel, "yeepay", StringComparison.OrdinalIgnoreCase))
                {
                    result["success"] = false;
                    result["paySuccess"] = false;
                    result["errorMsg"] = "离线直连暂只支持易宝通道（当前：" + Channel + "），请改用其它收款方式";
                    return result;
                }

                var request = new SDK.yop.client.YopRequest(APP_KEY, MERCHANT_PRIVATE_KEY, YEEPAY_PUBLIC_KEY);
                request.addParam("payWay", (object)"MERCHANT_SCAN");
                request.addParam("authCode", (object)authCode);
                request.addParam("userIp", (object)"127.0.0.1");
                request.addParam("terminalId", (object)"POS001");
                request.addParam("merchantNo", (object)MerchantNo);
                request.addParam("orderId", (object)orderNo);
                // "F2" always sends two decimals: 12.5m becomes "12.50" and 3.456m becomes "3.46".
                request.addParam("orderAmount", (object)amount.ToString("F2"));
                request.addParam("goodsName", (object)goodsName);
                request.addParam("scene", (object)"OFFLINE");

                // Network or SDK exceptions from the post land in the catch below, with the same
                // three-key failure shape as the early returns.
                var response = SDK.yop.client.YopRsaClient.post("/rest/v1.0/aggpay/pay", request);
                return ParseResponse(response);
            }
            catch (Exception ex)
            {
                result["success"] = false;
                result["paySuccess"] = false;
                result["errorMsg"] = "本地收款异常: " + ex.Message;
                return result;
            }
        }

        #endregion

        #region 查询

        /// <summary>查询订单收款状态</summary>
        public static Newtonsoft.Json.Linq.JObject Query(string orderNo, string uniqueOrderNo = "")
        {
            try
            {
                // Query uses whatever MerchantNo currently holds; unlike Pay, it runs no
                // configured or channel check first.
                var request = new SDK.yop.client.YopRequest(APP_KEY, MERCHANT_PRIVATE_KEY, YEEPAY_PUBLIC_KEY);
                request.addParam("merchantNo", (object)MerchantNo);
                // Only one identifier is sent. The gateway's unique order number wins over the
                // local orderId. If uniqueOrderNo is empty and orderNo is null, Trim throws and
                // the catch returns it as 查询异常.
                if (!string.IsNullOrWhiteSpace(uniqueOrderNo))
                {
                    request.addParam("uniqueOrderNo", (object)uniqueOrderNo.Trim());
                }
                else
                {
                    request.addParam("orderId", (object)orderNo.Trim());
                }

                var response = SDK.yop.client.YopRsaClient.get("/rest/v1.0/trade/order/query", request);
                return ParseResponse(response);
            }
            catch (Exception ex)
            {
                var r = new Newtonsoft.Json.Linq.JObject();
                r["success"] = false;
                r["paySuccess"] = false;
                r["errorMsg"] = "查询异常: " + ex.Message;
                return r;
            }
        }

        #endregion

        #region 解析

        /// <summary>
        /// Classifies a gateway reply in stages. Empty or non-JSON text, and a top-level error
        /// object, give success=false. Otherwise success=true and paySuccess/paying come from the
        /// inner result's code and status. An inner result that is missing or unparseable counts as
        /// still paying, so callers query again instead of treating the payment as failed.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject ParseResponse(SDK.yop.client.YopResponse response)
        {
            var result = new Newtonsoft.Json.Linq.JObject();
            // A null result becomes "", which takes the empty-reply branch below.
            var raw = response.result == null ? "" : response.result.ToString();
            // Logging comes before every check, so even empty or unparseable replies leave a log
            // entry.
            WriteDebug("RAW: " + raw);

            if (string.IsNullOrEmpty(raw))
            {
                result["success"] = false;
                result["paySuccess"] = false;
                result["errorMsg"] = "响应内容为空";
                return result;
            }

            Newtonsoft.Json.Linq.JObject json;
            try
            {
                json = Newtonsoft.Json.Linq.JObject.Parse(raw);
            }
            catch
            {
                result["success"] = false;
                result["paySuccess"] = false;
                result["errorMsg"] = "响应非JSON格式";
                return result;
            }

            var err = json["error"];
            if (err != null)
            {
                // The error's message is preferred over its code, and "通信失败" is used when the
                // error object has neither.
                var code = err.Value<string>("message") ?? err.Value<string>("code") ?? "通信失败";
                result["success"] = false;
                result["paySuccess"] = false;
                result["errorMsg"] = code;
                return result;
            }

            // From here success only means the envelope carried no error; the payment outcome is
            // in paySuccess and paying.
            result["success"] = true;
            var resultToken = json["result"];
            // The inner result may arrive as a JSON string holding JSON, or as an object. A string
            // is unwrapped and an object is re-serialized compactly, so both reach the same Parse
            // below.
            string resultInner = "";
            if (resultToken != null)
                resultInner = resultToken.Type == Newtonsoft.Json.Linq.JTokenType.String ? resultToken.Value<string>() : resultToken.ToString(Newtonsoft.Json.Formatting.None);

            // result 为空：按支付中处理
            if (string.IsNullOrEmpty(resultInner))
            {
                result["paySuccess"] = false;
                result["paying"] = true;
                return result;
            }

            try
            {
                var resultObj = Newtonsoft.Json.Linq.JObject.Parse(resultInner);
                // Worked cases: code "00000" with an empty status and data.tradeStatus "SUCCESS"
                // gives paySuccess=true; code "00000" with status "FAIL" falls to the third branch
                // and reports paying; code "E1" with no message fields gives errorMsg "错误码:E1".
                var code = resultObj.Value<string>("code") ?? "";
                var status = resultObj.Value<string>("status") ?? "";

                // status 为空时从 data 中取交易状态
                if (string.IsNullOrEmpty(status))
                {
                    // The status is looked up in data.status, then tradeStatus, then orderStatus,
                    // and the first non-null one is used.
                    var dataObj = resultObj["data"] as Newtonsoft.Json.Linq.JObject;
                    if (dataObj != null)
                        status = dataObj.Value<string>("status") ?? dataObj.Value<string>("tradeStatus") ?? dataObj.Value<string>("orderStatus") ?? "";
                }

                // 业务成功码：必须同时满足 code=00000 且 status=SUCCESS
                if (code == "00000" && status == "SUCCESS")
                {
                    result["paySuccess"] = true;
                }
                else if (code == "00000" && (status == "PAYING" || status == "PROCESSING" || status == "WAIT_PAY"))
                {
                    // 支付中：待支付、处理中等临时状态
                    result["paySuccess"] = false;
                    result["paying"] = true;
                }
                else if (code == "00000")
                {
                    // 其余 code=00000 的报文按支付中处理
                    result["paySuccess"] = false;
                    // Any other status under code "00000", including an empty one, is reported as
                    // paying and never as failed.
                    result["paying"] = true;
                }
                else if (status == "SUCCESS")
                {
                    // A status of SUCCESS counts as paid even when the code is not "00000".
                    result["paySuccess"] = true;
                    result["paying"] = false;
                }
                else
                {
                    result["paySuccess"] = false;
                    // The message is taken from message, then errorMsg, then returnMsg, or else
                    // built from the code. It is cut to its first 100 characters.
                    var msg = resultObj.Value<string>("message") ?? resultObj.Value<string>("errorMsg") ?? resultObj.Value<string>("returnMsg") ?? "错误码:" + code;
                    if (msg.Length > 100) msg = msg.Substring(0, 100);
                    result["errorMsg"] = msg;
                }

                // The gateway order number is looked up for every outcome, failures included:
                // first uniqueOrderNo and then orderId at top level, then the same two inside
                // data. It is exposed as data.yeepayOrderNo only when one is found.
                var orderNoType = resultObj.Value<string>("uniqueOrderNo") ?? resultObj.Value<string>("orderId") ?? "";
                if (string.IsNullOrEmpty(orderNoType))
                {
                    var dataObj = resultObj["data"] as Newtonsoft.Json.Linq.JObject;
                    if (dataObj != null)
                        orderNoType = dataObj.Value<string>("uniqueOrderNo") ?? dataObj.Value<string>("orderId") ?? "";
                }
                if (!string.IsNullOrEmpty(orderNoType))
                {
                    result["data"] = new Newtonsoft.Json.Linq.JObject { ["yeepayOrderNo"] = orderNoType };
                }
            }
            catch
            {
                // An inner result that is not a JSON object, such as plain text or an array, keeps
                // success=true and is reported as paying, with no data.
                result["paySuccess"] = false;
                result["paying"] = true;
            }

            return result;
        }

        #endregion

        #region 调试日志

        /// <summary>
        /// Appends each entry, with a local timestamp and a trailing blank line, to
        /// data/scanpay_local.log under the application base directory. Any file error is
        /// swallowed, so logging never changes a payment result or throws into Pay or Query.
        /// </summary>
        private static void WriteDebug(string content)
        {
            try
            {
                var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "scanpay_local.log"),
                    "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + content + "\n\n");
            }
            catch { }
        }

        #endregion
    }
}
