// Stand-in for SDK.yop.client.YopRsaClient of the Yeepay YOP .NET SDK (not served here). It plays
// the gateway for the two calls the client makes: aggregated pay (/rest/v1.0/aggpay/pay) and trade
// query (/rest/v1.0/trade/order/query). Orders are kept in memory for the process. No buyer ever
// pays here: a new order stays WAIT_PAY, and only a test's own SetTradeStatus call changes that.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SDK.yop.client
{
    public class YopRsaClient
    {
        private class Trade
        {
            public string MerchantNo;
            public string OrderId;
            public string UniqueOrderNo;
            public string Amount;
            public string Status;
        }

        private static readonly object tradeLock = new object();
        private static readonly Dictionary<string, Trade> trades = new Dictionary<string, Trade>();
        private static long uniqueSeq;

        public static YopResponse post(string apiUri, YopRequest request)
        {
            return Handle(apiUri, request);
        }

        public static YopResponse get(string apiUri, YopRequest request)
        {
            return Handle(apiUri, request);
        }

        /// <summary>测试用：把某笔订单的交易状态改成给定值（如 SUCCESS / FAIL）</summary>
        public static void SetTradeStatus(string orderId, string status)
        {
            lock (tradeLock)
            {
                Trade t;
                if (trades.TryGetValue(orderId ?? "", out t)) t.Status = status;
            }
        }

        private static YopResponse Handle(string apiUri, YopRequest request)
        {
            if (request == null) throw new ArgumentNullException("request");
            switch (apiUri)
            {
                case "/rest/v1.0/aggpay/pay": return Pay(request);
                case "/rest/v1.0/trade/order/query": return Query(request);
                default: return Error("40004", "接口不存在: " + apiUri);
            }
        }

        private static YopResponse Pay(YopRequest request)
        {
            foreach (var name in new[] { "merchantNo", "orderId", "orderAmount", "authCode" })
                if (string.IsNullOrWhiteSpace(request.getParam(name))) return Error("40044", "缺少参数 " + name);
            decimal amt;
            if (!decimal.TryParse(request.getParam("orderAmount"), out amt) || amt <= 0)
                return Error("40047", "订单金额不合法");

            Trade t;
            lock (tradeLock)
            {
                string orderId = request.getParam("orderId");
                if (trades.ContainsKey(orderId)) return Result("OPR13004", "订单号重复", null);
                t = new Trade
                {
                    MerchantNo = request.getParam("merchantNo"),
                    OrderId = orderId,
                    UniqueOrderNo = "YOP" + DateTime.Now.ToString("yyyyMMddHHmmss") + (++uniqueSeq).ToString("D6"),
                    Amount = amt.ToString("F2"),
                    Status = "WAIT_PAY"
                };
                trades[orderId] = t;
            }
            return Result("00000", "成功", t);
        }

        private static YopResponse Query(YopRequest request)
        {
            if (string.IsNullOrWhiteSpace(request.getParam("merchantNo"))) return Error("40044", "缺少参数 merchantNo");
            string unique = request.getParam("uniqueOrderNo");
            string orderId = request.getParam("orderId");
            Trade found = null;
            lock (tradeLock)
            {
                foreach (var t in trades.Values)
                    if ((!string.IsNullOrEmpty(unique) && t.UniqueOrderNo == unique)
                        || (string.IsNullOrEmpty(unique) && t.OrderId == orderId))
                    { found = t; break; }
            }
            if (found == null) return Result("OPR12001", "订单不存在", null);
            return Result("00000", "成功", found);
        }

        private static YopResponse Result(string code, string message, Trade t)
        {
            var inner = new JObject { ["code"] = code, ["message"] = message };
            if (t != null)
            {
                inner["status"] = t.Status;
                inner["orderId"] = t.OrderId;
                inner["uniqueOrderNo"] = t.UniqueOrderNo;
                inner["orderAmount"] = t.Amount;
                inner["merchantNo"] = t.MerchantNo;
            }
            return new YopResponse { result = new JObject { ["state"] = "SUCCESS", ["result"] = inner }.ToString(Formatting.None) };
        }

        private static YopResponse Error(string code, string message)
        {
            return new YopResponse { result = new JObject { ["state"] = "FAILURE", ["error"] = new JObject { ["code"] = code, ["message"] = message } }.ToString(Formatting.None) };
        }
    }
}
