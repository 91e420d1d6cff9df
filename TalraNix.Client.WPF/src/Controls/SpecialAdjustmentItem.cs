/*
 * Plain data holder for one special-balance adjustment record, exposing its fields as lowercase
 * snake_case properties, including member details, amount, people involved and status text, plus
 * two WPF Visibility values.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    public class SpecialAdjustmentItem
    {
        public int id { get; set; }
        public string document_no { get; set; }
        public string status { get; set; }
        public string statusText { get; set; }
        public int member_id { get; set; }
        public string member_name { get; set; }
        public string member_code { get; set; }
        public string card_no { get; set; }
        public string phone { get; set; }
        public string category_name { get; set; }
        public string gender { get; set; }
        /// <summary>
        /// Stored as a double; its sign is not restricted here.
        /// </summary>
        public double adjustment_amount { get; set; }
        public string remark { get; set; }
        public string operator_name { get; set; }
        public string auditor_name { get; set; }
        public string created_at { get; set; }
        /// <summary>
        /// Per-row Visibility values for the audit and delete actions, set by whoever fills the
        /// item rather than derived from status.
        /// </summary>
        public Visibility auditVisibility { get; set; }
        public Visibility deleteVisibility { get; set; }
    }
}
