/*
 * Plain data record for one product in a cost summary split by document type: opening stock,
 * inflows by kind, outflows by kind and closing stock, each as a quantity and amount pair.
 */
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Dialogs;

namespace TalraNix.Client.WPF.Controls
{
    public class CostSummaryByDocItem
    {
        /// <summary>
        /// The three text fields start as empty strings, so they stay non-null unless a caller
        /// assigns null.
        /// </summary>
        public string ProductName { get; set; } = "";
        public string Barcode { get; set; } = "";
        public string Unit { get; set; } = "";

        // 期初
        public double BeginQuantity { get; set; }
        public double BeginAmount { get; set; }

        // 入库明细（分类型）
        public double PurchaseQty { get; set; }
        public double PurchaseAmt { get; set; }
        public double TransferInQty { get; set; }
        public double TransferInAmt { get; set; }
        public double DeliveryInQty { get; set; }
        public double DeliveryInAmt { get; set; }
        public double RetailReturnQty { get; set; }
        public double RetailReturnAmt { get; set; }
        public double StocktakeGainQty { get; set; }
        public double StocktakeGainAmt { get; set; }
        public double AdjustmentInQty { get; set; }
        public double AdjustmentInAmt { get; set; }

        // 出库明细（分类型）
        public double PurchaseReturnQty { get; set; }
        /// <summary>
        /// The outflow group has no adjustment pair, unlike the inflow group.
        /// </summary>
        public double PurchaseReturnAmt { get; set; }
        public double RetailQty { get; set; }
        public double RetailAmt { get; set; }
        public double TransferOutQty { get; set; }
        public double TransferOutAmt { get; set; }
        public double DeliveryOutQty { get; set; }
        public double DeliveryOutAmt { get; set; }
        public double StocktakeLossQty { get; set; }
        public double StocktakeLossAmt { get; set; }

        // 期末
        public double EndQuantity { get; set; }
        /// <summary>
        /// Closing values are plain properties; nothing here derives them from the opening, inflow
        /// and outflow values.
        /// </summary>
        public double EndAmount { get; set; }
    }
}
