/*
 * A plain row model for a list of damage orders. The text fields are shown as given, and three
 * Visibility flags, collapsed by default, decide whether the edit, audit and delete actions appear
 * for the row.
 */
using System.Windows;

namespace TalraNix.Client.WPF.Controls
{
    public class DamageListItem
    {
        public int Id { get; set; }
        public string DocumentNo { get; set; } = "";
        public string DamageType { get; set; } = "";
        public string StatusText { get; set; } = "";
        public string StoreName { get; set; } = "";
        public string OperatorName { get; set; } = "";
        public string Remark { get; set; } = "";
        public string CreatedAt { get; set; } = "";
        public Visibility CanEdit { get; set; } = Visibility.Collapsed;
        public Visibility CanAudit { get; set; } = Visibility.Collapsed;
        public Visibility CanDelete { get; set; } = Visibility.Collapsed;
    }
}
