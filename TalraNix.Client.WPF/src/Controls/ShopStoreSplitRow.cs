/*
 * Turns one JSON record for a product-and-store split configuration into a row with six rate
 * levels and six customer numbers. The constructor first fills the typed rate properties. It then
 * copies them into Rates and reads the customer numbers into Nos under the same six keys, so the
 * two dictionaries line up key for key. The rate texts format each value to at most four decimals
 * with a percent sign.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 门店商品分账记录行（v4.5.3）。
    /// 一行 = 一条「商品 × 门店」可分账比例配置。
    ///
    /// 6 个客户编号字段保存该行各档的客户编号。
    /// </summary>
    public class ShopStoreSplitRow
    {
        // 规则键：一行的「商品 × 门店」。
        public int ProductId { get; set; }
        public int StoreId { get; set; }
        public string ProductName { get; set; } = "";
        public string Barcode { get; set; } = "";
        public string StoreName { get; set; } = "";
        public string StoreCode { get; set; } = "";
        public double StoreRate { get; set; }
        public double PtRate { get; set; }
        public double ThmdRate { get; set; }
        public double FkmdRate { get; set; }
        public double DsfRate { get; set; }
        public double SplitRate { get; set; }
        public double RateTotal { get; set; }
        public string CreatedAt { get; set; } = "";

        /// <summary>六档比例，键 = store / pt / thmd / fkmd / dsf / split。</summary>
        public Dictionary<string, double> Rates { get; } = new Dictionary<string, double>();
        /// <summary>六档客户编号，键同上。</summary>
        public Dictionary<string, string> Nos { get; } = new Dictionary<string, string>();

        public ShopStoreSplitRow() { }

        public ShopStoreSplitRow(JToken item)
        {
            ProductId = item.Value<int?>("productId") ?? 0;
            StoreId = item.Value<int?>("storeId") ?? 0;
            ProductName = item.Value<string>("productName") ?? "";
            Barcode = item.Value<string>("barcode") ?? "";
            StoreName = item.Value<string>("storeName") ?? "";
            StoreCode = item.Value<string>("storeCode") ?? "";
            // The store level reads commissionRate rather than a storeRate key, and its customer
            // number below likewise comes from commissionCustomerNo.
            StoreRate = item.Value<double?>("commissionRate") ?? 0;
            PtRate = item.Value<double?>("ptRate") ?? 0;
            ThmdRate = item.Value<double?>("thmdRate") ?? 0;
            FkmdRate = item.Value<double?>("fkmdRate") ?? 0;
            DsfRate = item.Value<double?>("dsfRate") ?? 0;
            SplitRate = item.Value<double?>("splitRate") ?? 0;
            // RateTotal is taken as sent, not computed from the six rates, so it can differ from
            // their sum.
            RateTotal = item.Value<double?>("rateTotal") ?? 0;
            var ca = item.Value<string>("createdAt") ?? "";
            // Keeps at most the first 16 characters, and shorter or empty values pass through
            // unchanged.
            CreatedAt = ca.Length >= 16 ? ca.Substring(0, 16) : ca;

            // These key strings must match the keys the edit dialog uses, because it looks rates
            // and numbers up by exactly these names.
            Rates["store"] = StoreRate;
            Rates["pt"] = PtRate;
            Rates["thmd"] = ThmdRate;
            Rates["fkmd"] = FkmdRate;
            Rates["dsf"] = DsfRate;
            Rates["split"] = SplitRate;

            Nos["store"] = item.Value<string>("commissionCustomerNo") ?? "";
            Nos["pt"] = item.Value<string>("ptCustomerNo") ?? "";
            Nos["thmd"] = item.Value<string>("thmdCustomerNo") ?? "";
            Nos["fkmd"] = item.Value<string>("fkmdCustomerNo") ?? "";
            Nos["dsf"] = item.Value<string>("dsfCustomerNo") ?? "";
            Nos["split"] = item.Value<string>("splitCustomerNo") ?? "";
        }

        public string StoreRateText => StoreRate.ToString("0.####") + "%";
        public string PtRateText => PtRate.ToString("0.####") + "%";
        public string ThmdRateText => ThmdRate.ToString("0.####") + "%";
        public string FkmdRateText => FkmdRate.ToString("0.####") + "%";
        public string DsfRateText => DsfRate.ToString("0.####") + "%";
        public string SplitRateText => SplitRate.ToString("0.####") + "%";
        public string RateTotalText => RateTotal.ToString("0.####") + "%";
    }
}
