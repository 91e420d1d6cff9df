/*
 * Holds small row and option types shared by document list screens, a date-range test for list
 * filtering, and SupplierPickerBox, a type-ahead supplier picker. The picker keeps a private copy
 * of its options. Typing or focusing filters them to at most 10 case-insensitive name matches
 * shown in a popup; arrow keys move the highlight, and Enter or a mouse click commits. Only a
 * committed pick that changes the id raises SelectionChanged. Select, Clear and edits that drop
 * the selection update SelectedItem silently.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TalraNix.Client.WPF;
using TalraNix.Client.WPF.Themes;

namespace TalraNix.Client.WPF.Controls
{
    public class BuyOrderRow
    {
        public int Id { get; set; }
        public string DocumentNo { get; set; }
        public string SupplierName { get; set; }
        public string StoreName { get; set; }
        public string TermDate { get; set; }
        public string CreatedAt { get; set; }
        public string StatusText { get; set; }
        public string Remark { get; set; }
        public double Amount { get; set; }
    }

    public class PayDetailRow
    {
        public string SourceNo { get; set; }
        public string BillType { get; set; }
        public double BillAmount { get; set; }
        public double Amount { get; set; }
        public double DiscountAmount { get; set; }
        public string BillRemark { get; set; }
    }

    public class MethodDetailRow
    {
        public string Name { get; set; }
        public double Amount { get; set; }
    }

    /// <summary>列表日期范围的公用判定：原起止都判，缺一端就只判另一端。</summary>
    internal static class DocListDay
    {
        /// <summary>
        /// Compares the first 10 characters of raw, expected to be yyyy-MM-dd, as strings against
        /// the pickers' dates in the same format; with this fixed-width form, ordinal order matches
        /// date order. Both ends are inclusive, and a null picker or a picker with no date leaves
        /// that side open.
        /// </summary>
        public static bool Hit(string raw, DatePicker from, DatePicker to)
        {
            if (string.IsNullOrEmpty(raw) || raw.Length < 10) { return true; }   // 无日期不参与日期过滤
            string day = raw.Substring(0, 10);
            if (from != null)
            {
                if (from.SelectedDate.HasValue)
                {
                    if (string.CompareOrdinal(day, from.SelectedDate.Value.ToString("yyyy-MM-dd")) < 0) { return false; }
                }
            }
            if (to != null)
            {
                if (to.SelectedDate.HasValue)
                {
                    if (string.CompareOrdinal(day, to.SelectedDate.Value.ToString("yyyy-MM-dd")) > 0) { return false; }
                }
            }
            return true;
        }
    }

    /// <summary>应付款-付款：可挑账单时由用户手填每笔付款，靠这两项完成挑单与付款。</summary>
    public class PayBillLine : INotifyPropertyChanged
    {
        public int BillId { get; set; }
        public string SourceNo { get; set; }
        public double RemainAmount { get; set; }
        private bool _pick;
        private double _pay;

        /// <summary>
        /// Each set raises PropertyChanged even when the value is unchanged. BillId, SourceNo and
        /// RemainAmount raise no notification, so later changes to them do not update bound views.
        /// </summary>
        public bool Pick
        {
            get { return _pick; }
            set { _pick = value; Changed("Pick"); }
        }

        public double PayAmount
        {
            get { return _pay; }
            set { _pay = value; Changed("PayAmount"); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void Changed(string n)
        {
            if (PropertyChanged != null) { PropertyChanged(this, new PropertyChangedEventArgs(n)); }
        }
    }

    /// <summary>费用单 / 账变 / 流水 共用的一行：类别 + 金额 + 备注。</summary>
    public class FinanceLine
    {
        public int CategoryId { get; set; }
        public string CategoryName { get; set; }
        public double Amount { get; set; }
        public string Remark { get; set; }
    }

    public class IdName
    {
        public int Id { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// Returning Name lets controls without a display path show the name; a null name shows as
        /// empty.
        /// </summary>
        public override string ToString() { return Name ?? ""; }
    }

    /// <summary>供应商选择：输入框 + 自绘下拉，按当前输入动态匹配。</summary>
    public class SupplierPickerBox : UserControl
    {
        private readonly TextBox _text = new TextBox { VerticalContentAlignment = VerticalAlignment.Center, MinHeight = 26 };
        /// <summary>
        /// StaysOpen is true, so the popup never closes by itself. LostFocus, Escape, Commit, Clear
        /// and hiding or disabling the control close it explicitly.
        /// </summary>
        private readonly System.Windows.Controls.Primitives.Popup _popup = new System.Windows.Controls.Primitives.Popup
        {
            AllowsTransparency = true,
            StaysOpen = true,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
        };
        private readonly ListBox _list = new ListBox { MaxHeight = 240, DisplayMemberPath = "Name" };

        private List<IdName> _all = new List<IdName>();
        /// <summary>
        /// Set around programmatic text changes so the TextChanged handler neither clears the
        /// selection nor reopens the list.
        /// </summary>
        private bool _suppressTextChanged;

        public IdName SelectedItem { get; private set; }
        public event EventHandler SelectionChanged;

        public int SelectedId { get { return SelectedItem == null ? 0 : SelectedItem.Id; } }

        public object ItemsSource
        {
            get { return _all; }
            // Copies the given sequence. Any value that is not an IEnumerable<IdName>, including
            // null, yields an empty list. The current selection and text are left as they are.
            set { _all = value as IEnumerable<IdName> == null ? new List<IdName>() : new List<IdName>((IEnumerable<IdName>)value); }
        }

        public SupplierPickerBox()
        {
            Margin = new Thickness(0, 0, 12, 8);
            _popup.PlacementTarget = _text;
            _popup.Child = new Border
            {
                Background = ThemeManager.Brush("CardBg"),
                BorderBrush = ThemeManager.Brush("Border"),
                BorderThickness = new Thickness(1),
                MinWidth = 180,
                Child = _list
            };
            Content = _text;

            _text.GotFocus += (s, e) => { RefreshList(); };
            _text.TextChanged += (s, e) =>
            {
                if (_suppressTextChanged) { return; }
                // Editing the text away from the selected name drops the selection without raising
                // SelectionChanged, so SelectedId returns to 0.
                if (SelectedItem != null && (SelectedItem.Name ?? "") != _text.Text) { SetSelected(null, false); }
                RefreshList();
            };
            _text.KeyDown += OnTextKeyDown;
            _text.LostFocus += (s, e) =>
            {
                // Closing is deferred to Background priority and skipped while the mouse is over
                // the popup, so a click on a list entry is not lost when the text box loses focus
                // to it.
                Dispatcher.BeginInvoke(new Action(() => { if (!_popup.IsMouseOver) { ClosePopup(); } }),
                    System.Windows.Threading.DispatcherPriority.Background);
            };
            _list.PreviewMouseLeftButtonUp += (s, e) =>
            {
                // Committing on mouse-up uses the entry the ListBox has already selected under the
                // mouse.
                e.Handled = true;
                var it = _list.SelectedItem as IdName;
                if (it != null) { Commit(it); }
            };
            IsVisibleChanged += (s, e) => { if (!IsVisible) { ClosePopup(); } };
            IsEnabledChanged += (s, e) => { if (!IsEnabled) { ClosePopup(); } };
        }

        private void RefreshList()
        {
            if (!IsEnabled) { return; }
            string kw = (_text.Text ?? "").Trim();
            List<IdName> hit;
            // An empty keyword shows the first 10 options; otherwise the list shows the first 10
            // names containing the keyword, ignoring case. The first hit is preselected so Enter
            // commits it, and the popup opens even when nothing matches.
            if (kw.Length == 0) { hit = _all.Take(10).ToList(); }
            else { hit = _all.Where(x => (x.Name ?? "").IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0).Take(10).ToList(); }
            _list.ItemsSource = hit;
            if (hit.Count > 0) { _list.SelectedIndex = 0; }
            OpenPopup();
        }

        private void OpenPopup()
        {
            var border = _popup.Child as Border;
            // The drop-down is at least as wide as the control and never narrower than 180.
            if (border != null) { border.MinWidth = Math.Max(180, ActualWidth); }
            _popup.IsOpen = true;
        }

        private void ClosePopup() { _popup.IsOpen = false; }

        private void OnTextKeyDown(object s, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Down) { MoveSelection(1); e.Handled = true; return; }
            if (e.Key == System.Windows.Input.Key.Up) { MoveSelection(-1); e.Handled = true; return; }
            // Enter commits the highlighted entry only while the popup is open, and is marked
            // handled in either case.
            if (e.Key == System.Windows.Input.Key.Return)
            {
                if (_popup.IsOpen)
                {
                    var it = _list.SelectedItem as IdName;
                    if (it != null) { Commit(it); }
                }
                e.Handled = true;
                return;
            }
            if (e.Key == System.Windows.Input.Key.Escape) { ClosePopup(); e.Handled = true; }
        }

        private void MoveSelection(int delta)
        {
            // With the popup closed, the first Up or Down only opens the list. Later presses move
            // the highlight, clamped to the first and last entry.
            if (!_popup.IsOpen) { RefreshList(); return; }
            int count = _list.Items.Count;
            if (count == 0) { return; }
            int index = _list.SelectedIndex + delta;
            if (index < 0) { index = 0; }
            if (index >= count) { index = count - 1; }
            _list.SelectedIndex = index;
            // The container is null when the item is not realized, and scrolling is then skipped.
            var container = _list.ItemContainerGenerator.ContainerFromIndex(index) as ListBoxItem;
            if (container != null) { container.BringIntoView(); }
        }

        /// <summary>
        /// Sets the text under suppression and records the pick with notification. It then returns
        /// focus with the caret at the end and closes the popup.
        /// </summary>
        private void Commit(IdName item)
        {
            _suppressTextChanged = true;
            _text.Text = item.Name ?? "";
            _suppressTextChanged = false;
            SetSelected(item, true);
            _text.Focus();
            _text.CaretIndex = _text.Text.Length;
            ClosePopup();
        }

        /// <summary>按 ID 回显已选供应商。</summary>
        public void Select(int id)
        {
            // An id with no match, such as 0, clears the picker instead.
            var hit = _all.FirstOrDefault(x => x.Id == id);
            if (hit == null)
            {
                Clear();
                return;
            }
            _suppressTextChanged = true;
            _text.Text = hit.Name ?? "";
            _suppressTextChanged = false;
            SetSelected(hit, false);
        }

        public void Clear()
        {
            _suppressTextChanged = true;
            _text.Text = "";
            _suppressTextChanged = false;
            SetSelected(null, false);
            ClosePopup();
        }

        /// <summary>
        /// A change is decided by Id, so null and an item with Id 0 count as the same, and swapping
        /// in another object with the same Id raises nothing.
        /// </summary>
        private void SetSelected(IdName item, bool notify)
        {
            int before = SelectedItem == null ? 0 : SelectedItem.Id;
            int after = item == null ? 0 : item.Id;
            bool changed = before != after;
            SelectedItem = item;
            if (changed && notify && SelectionChanged != null) { SelectionChanged(this, EventArgs.Empty); }
        }
    }
}
