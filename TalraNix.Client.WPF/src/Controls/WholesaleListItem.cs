/*
 * Holds one wholesale row's display values as plain settable properties, with the per-row action
 * flags typed as Visibility so they can be assigned to a WPF control's Visibility directly.
 */
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Microsoft.Win32;
using System.Drawing.Printing;
using System.Net.Http;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 批发单列表项
    /// </summary>
    public class WholesaleListItem
    {
        public int Id { get; set; }
        public string DocumentNo { get; set; } = "";
        public string CustomerName { get; set; } = "";
        /// <summary>
        /// Starts as "pending" while StatusText starts empty, and nothing in this class keeps the
        /// two in sync.
        /// </summary>
        public string Status { get; set; } = "pending";
        public string StatusText { get; set; } = "";
        public string StoreName { get; set; } = "";
        public string OperatorName { get; set; } = "";
        public string Remark { get; set; } = "";
        public string CreatedAt { get; set; } = "";
        public int ExpressShipmentId { get; set; }
        public string ExpressText { get; set; } = "";
        /// <summary>
        /// Every Can* flag starts Collapsed, so a control using it stays hidden and takes no layout
        /// space until it is set to Visible.
        /// </summary>
        public Visibility CanExpressShip { get; set; } = Visibility.Collapsed;
        public Visibility CanExpressReprint { get; set; } = Visibility.Collapsed;
        public Visibility CanExpressCancel { get; set; } = Visibility.Collapsed;
        public Visibility CanEdit { get; set; } = Visibility.Collapsed;
        public Visibility CanAudit { get; set; } = Visibility.Collapsed;
        public Visibility CanDelete { get; set; } = Visibility.Collapsed;
    }
}
