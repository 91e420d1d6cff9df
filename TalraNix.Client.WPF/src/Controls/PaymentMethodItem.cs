/*
 * Holds one row of the payment method settings table. The plain auto-properties carry the row's
 * stored flags and ids and raise no change notification. The Show*, CanRestore and SourceLabel
 * properties notify the UI through PropertyChanged, so they can be set after the row is already
 * bound. For a merged scan-pay row, EffectiveMoveIds stands for all its channel ids; for any other
 * row it stands for its own Id alone. IsMemberChannel is worked out from Code on every read.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 付款方式设置表的一行。*From 为该开关的生效层（"global"/"store"/"user"/"default"）；
    /// Show*/SourceLabel/CanRestore 由当前层在行已显示后再设置，所以会通知界面。
    /// </summary>
    public class PaymentMethodItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Setting these after the row is bound does not refresh the UI, because no PropertyChanged
        /// is raised for them.
        /// </summary>
        public int Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public int SortOrder { get; set; }
        public bool Enabled { get; set; }
        public bool Highlight { get; set; }
        public bool AutoMax { get; set; }
        public bool GivePoints { get; set; }
        public bool IsDefault { get; set; }
        public bool OpenCashDrawer { get; set; }
        public bool IsSystem { get; set; }
        public string EnabledFrom { get; set; }
        public string HighlightFrom { get; set; }
        public string AutoMaxFrom { get; set; }

        /// <summary>合并后的「扫码付款」行：各扫码通道的记录 id，锚点为第一条。</summary>
        public bool IsScanPay { get; set; }
        public int ScanPayAnchorId { get; set; }
        /// <summary>
        /// Get-only list that starts empty and is filled by callers. EffectiveMoveIds reads it only
        /// when IsScanPay is true.
        /// </summary>
        public List<int> ScanPayIds { get; } = new List<int>();

        /// <summary>会员通道（积分、余额、专项余额）：可在门店/账号层单独配置。</summary>
        public bool IsMemberChannel => Code == "points" || Code == "balance" || Code == "special_balance";

        /// <summary>排序时代表本行的 id：扫码付款行代表它所有通道。</summary>
        public IEnumerable<int> EffectiveMoveIds => IsScanPay ? (IEnumerable<int>)ScanPayIds : new[] { Id };

        private Visibility _showMove, _showDrawer, _showGivePoints, _showDefault, _showGlobalToggle, _showSourceLabel, _canRestore;
        private string _sourceLabel;

        public Visibility ShowMove { get => _showMove; set { _showMove = value; Changed(nameof(ShowMove)); } }
        public Visibility ShowDrawer { get => _showDrawer; set { _showDrawer = value; Changed(nameof(ShowDrawer)); } }
        public Visibility ShowGivePoints { get => _showGivePoints; set { _showGivePoints = value; Changed(nameof(ShowGivePoints)); } }
        public Visibility ShowDefault { get => _showDefault; set { _showDefault = value; Changed(nameof(ShowDefault)); } }
        public Visibility ShowGlobalToggle { get => _showGlobalToggle; set { _showGlobalToggle = value; Changed(nameof(ShowGlobalToggle)); } }
        public Visibility ShowSourceLabel { get => _showSourceLabel; set { _showSourceLabel = value; Changed(nameof(ShowSourceLabel)); } }
        public Visibility CanRestore { get => _canRestore; set { _canRestore = value; Changed(nameof(CanRestore)); } }
        public string SourceLabel { get => _sourceLabel; set { _sourceLabel = value; Changed(nameof(SourceLabel)); } }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raised on every set, even when the new value equals the old one.
        /// </summary>
        private void Changed(string n) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n)); }
    }
}
