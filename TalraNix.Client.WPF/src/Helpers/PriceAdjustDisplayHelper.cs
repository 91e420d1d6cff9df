/*
 * Formats discount rates and optional amounts for price-adjustment tables, and shows "-" where
 * there is nothing to display.
 */
using System;

namespace TalraNix.Client.WPF.Helpers
{
    /// <summary>改价/特价表格公共展示格式化（折扣与金额）</summary>
    public static class PriceAdjustDisplayHelper
    {
        public static string FormatDiscountRate(double rate)
        {
            // Rates are treated as percent and shown in tenths: 85 gives 8.5折 and 90 gives 9折,
            // while 0 and 100 or more give "-".
            return rate > 0 && rate < 100 ? (rate / 10).ToString("0.##") + "折" : "-";
        }

        public static string FormatOptionalAmount(double value)
        {
            return Math.Abs(value) >= 0.005 ? "¥" + value.ToString("F2") : "-";
        }
    }
}
