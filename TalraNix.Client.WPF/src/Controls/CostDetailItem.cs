/*
 * Holds one cost-ledger entry as read from the cost details response in
 * CostDetailControl.LoadData. Each string property defaults to empty, so an unset field reaches
 * the grid and the CSV export as "" rather than null.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    public class CostDetailItem
    {
        public int Id { get; set; }
        public string DocumentType { get; set; } = "";
        public string StoreName { get; set; } = "";
        public string ProductCode { get; set; } = "";
        public string ProductName { get; set; } = "";
        public string Barcode { get; set; } = "";
        public string Unit { get; set; } = "";
        public double BeginQuantity { get; set; }
        public double BeginAmount { get; set; }
        public double IncomeQuantity { get; set; }
        public double IncomePrice { get; set; }
        public double IncomeAmount { get; set; }
        public double OutputQuantity { get; set; }
        public double OutputPrice { get; set; }
        public double OutputAmount { get; set; }
        public double EndQuantity { get; set; }
        public double EndAmount { get; set; }
        public double AvgCostPrice { get; set; }
        public string DocumentNo { get; set; } = "";
        /// <summary>
        /// Filled from the response, but not written by the CSV export.
        /// </summary>
        public string Direction { get; set; } = "";
        public string CreatedAt { get; set; } = "";

        /// <summary>
        /// Turns the stored code into the label used in the grid and the export; an unknown code
        /// passes through unchanged, so a code "x" is shown as "x". It matches CostHistoryRow's
        /// mapping and the reverse map in CostDetailControl.LoadData.
        /// </summary>
        public string DocumentTypeText => DocumentType switch
        {
            "purchase" => "采购入库",
            "purchase_return" => "采购退货",
            "transfer_in" => "调拨入库",
            "transfer_out" => "调拨出库",
            "delivery_in" => "配送入库",
            "delivery_out" => "配送出库",
            "retail" => "零售",
            "retail_return" => "零售退货",
            "stocktake_gain" => "盘盈",
            "stocktake_loss" => "盘亏",
            "adjustment" => "库存调整",
            "damage" => "报损",
            "day_clear" => "日清单",
            "cost_adjust" => "成本调价",
            _ => DocumentType
        };
    }
}
