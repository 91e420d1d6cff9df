/*
 * Turns a WPF ComboBox into an editable type-to-filter box. MakeSearchable wraps the item source
 * in a CollectionViewSource view, keeps per-box State in a private attached property, and hooks
 * four handlers. Typing filters the view by a case-insensitive substring of each item's display
 * text and opens the drop-down. Opening the drop-down applies or resets the filter, and closing it
 * clears the filter, then commits an exact text match or restores the last selection. The Busy
 * flag makes the handlers ignore text and selection changes the code makes itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Threading;

namespace TalraNix.Client.WPF.Services
{
    /// <summary>
    /// ComboBox 可搜索下拉：注入可编辑模式 + 输入框关键词过滤（CollectionViewSource）。
    /// </summary>
    public static class SearchableCombo
    {
        /// <summary>
        /// Holds each box's State on the box itself, so every ComboBox keeps its own view and
        /// handlers; Detach sets it back to null.
        /// </summary>
        private static readonly DependencyProperty StateProperty =
            DependencyProperty.RegisterAttached("State", typeof(State), typeof(SearchableCombo),
                new PropertyMetadata(null));

        private sealed class State
        {
            /// <summary>
            /// RawSource is the source before wrapping, LastSel is the last committed item, and All
            /// is a one-time snapshot of the non-null items, used only for exact matching on close.
            /// </summary>
            public object RawSource;
            public ICollectionView View;
            public object LastSel;
            public bool Busy;
            public bool RevertOnClose;
            /// <summary>
            /// The delegates are stored so that Detach can remove exactly these instances.
            /// </summary>
            public SelectionChangedEventHandler SelectionChanged;
            public TextChangedEventHandler TextChanged;
            public EventHandler DropDownOpened;
            public EventHandler DropDownClosed;
            public List<object> All = new List<object>();
        }

        private static State GetState(ComboBox cmb)
        {
            return cmb.GetValue(StateProperty) as State;
        }

        private static void SetState(ComboBox cmb, State st)
        {
            cmb.SetValue(StateProperty, st);
        }

        private static void Detach(ComboBox cmb, State st)
        {
            if (st == null) return;
            if (st.SelectionChanged != null) cmb.SelectionChanged -= st.SelectionChanged;
            // TextChanged was attached as a routed event with AddHandler, so it has to come off
            // with RemoveHandler rather than -=.
            if (st.TextChanged != null) cmb.RemoveHandler(TextBoxBase.TextChangedEvent, st.TextChanged);
            if (st.DropDownOpened != null) cmb.DropDownOpened -= st.DropDownOpened;
            if (st.DropDownClosed != null) cmb.DropDownClosed -= st.DropDownClosed;
            SetState(cmb, null);
        }

        private static void ApplyFilter(State st, ComboBox cmb, string kw)
        {
            if (st.View == null) return;
            // An empty keyword removes the filter and shows every item. LastSel always passes, so
            // the selected item is never filtered out from under the box. For example, the keyword
            // "ap" keeps "Apple" and "Grape".
            st.View.Filter = kw.Length == 0 ? null
                : (Predicate<object>)(o => o == st.LastSel
                    || ComboText(cmb, o).IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>构建：注入可编辑模式（输入即搜索 / 实时过滤）</summary>
        public static void MakeSearchable(ComboBox cmb, bool revertOnClose)
        {
            // With no box or no source nothing changes, and any existing state and handlers stay.
            if (cmb == null || cmb.ItemsSource == null) return;
            // 若当前 source 已是本注入产出的过滤视图，从状态里取回原始集合
            object src = cmb.ItemsSource;
            var prev = GetState(cmb);
            // When the current source is this code's own view, it is unwrapped to the raw
            // collection, so a rebuild never wraps a view inside another view.
            if (prev != null && prev.RawSource != null && prev.View != null && src == prev.View)
                src = prev.RawSource;

            var all = new List<object>();
            var en0 = src as IEnumerable;
            // A string is IEnumerable of chars, so it is excluded rather than split into
            // characters.
            if (en0 != null && !(src is string))
            {
                foreach (var o in en0) { if (o != null) all.Add(o); }
            }

            // 重建前先摘除旧注入（避免同一 ComboBox 反复登记多份处理器）
            Detach(cmb, GetState(cmb));
            var st = new State { All = all, RevertOnClose = revertOnClose, RawSource = src };
            SetState(cmb, st);
            // Read before ItemsSource is replaced, because swapping the source can clear the
            // selection.
            var selBefore = cmb.SelectedItem;   // 保留上次选中项
            cmb.IsEditable = true;
            // Built-in text search would auto-select a prefix match while typing, and it is off so
            // only the filter reacts. StaysOpenOnEdit keeps the popup open during input.
            cmb.IsTextSearchEnabled = false;
            cmb.StaysOpenOnEdit = true;
            cmb.IsSynchronizedWithCurrentItem = false;
            // Busy covers the setup so the Text and SelectedItem assignments below don't trigger
            // filtering or the selection handler.
            st.Busy = true;
            try
            {
                // Text 先按原选中项取
                string disp = selBefore != null ? ComboText(cmb, selBefore) : "";
                cmb.Text = disp;
                // With an empty list no view is created and ItemsSource is left as it was.
                if (all.Count > 0)
                {
                    st.View = new CollectionViewSource { Source = src }.View;
                    cmb.ItemsSource = st.View;
                    // 原选中项仍在新视图内时恢复选中，否则清空
                    cmb.SelectedItem = (selBefore != null
                        && st.View.Cast<object>().Contains(selBefore)) ? selBefore : null;
                    st.LastSel = cmb.SelectedItem;
                    cmb.Text = st.LastSel != null ? ComboText(cmb, st.LastSel) : "";
                }
                else
                {
                    st.View = null;
                    st.LastSel = cmb.SelectedItem;
                    cmb.Text = st.LastSel != null ? ComboText(cmb, st.LastSel) : "";
                }
            }
            finally { st.Busy = false; }

            st.SelectionChanged = (s, e) =>
            {
                // A null selection is ignored, so LastSel keeps the last real choice.
                if (st.Busy || cmb.SelectedItem == null) return;
                st.LastSel = cmb.SelectedItem;
                string disp2 = ComboText(cmb, cmb.SelectedItem);
                // Text is rewritten only when it differs ignoring case, under Busy so TextChanged
                // doesn't refilter on this change.
                if (!string.Equals(cmb.Text ?? "", disp2, StringComparison.OrdinalIgnoreCase))
                {
                    st.Busy = true;
                    try { cmb.Text = disp2; }
                    finally { st.Busy = false; }
                }
            };
            cmb.SelectionChanged += st.SelectionChanged;

            st.TextChanged = (s, e) =>
            {
                if (st.Busy) return;
                // Only changes raised by the editable TextBox part count as typing.
                var tb = e.OriginalSource as TextBox;
                if (tb == null) return;
                string kw = (tb.Text ?? "").Trim();
                // Text equal to the selected item's display text, as after a selection, neither
                // filters nor opens the list.
                if (st.LastSel != null && string.Equals(kw, ComboText(cmb, st.LastSel), StringComparison.OrdinalIgnoreCase))
                    return;  // 输入 = 当前已选项的显示文本：不过滤、不弹层
                st.Busy = true;
                try
                {
                    ApplyFilter(st, cmb, kw);
                    // The drop-down opens only for a non-empty keyword; clearing the text just
                    // removes the filter.
                    if (kw.Length > 0 && !cmb.IsDropDownOpen)
                        cmb.IsDropDownOpen = true;
                }
                finally { st.Busy = false; }
            };
            cmb.AddHandler(TextBoxBase.TextChangedEvent, st.TextChanged);

            st.DropDownOpened = (s, e) =>
            {
                st.Busy = true;
                try
                {
                    // PART_EditableTextBox is the standard name of the editable ComboBox's text
                    // box; without it the code falls back to cmb.Text.
                    var tb = cmb.Template.FindName("PART_EditableTextBox", cmb) as TextBox;
                    string kw = (tb != null ? tb.Text : (cmb.Text ?? "")).Trim();
                    bool kwIsSelection = st.LastSel != null &&
                        string.Equals(kw, ComboText(cmb, st.LastSel), StringComparison.OrdinalIgnoreCase);
                    if (kw.Length > 0 && !kwIsSelection)
                    {
                        ApplyFilter(st, cmb, kw);
                        // The caret move is queued at Input priority, so it runs after the
                        // drop-down opening finishes and leaves the caret at the end of the typed
                        // text.
                        if (tb != null)
                            tb.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
                            {
                                tb.CaretIndex = tb.Text.Length;
                            }));
                    }
                    else
                    {
                        // Without a real keyword the whole list shows, and Text is synced to
                        // LastSel or cleared. The text is then selected so the next keystroke
                        // replaces it.
                        if (st.View != null) st.View.Filter = null;
                        if (st.LastSel != null
                            && !string.Equals(cmb.Text ?? "", ComboText(cmb, st.LastSel), StringComparison.OrdinalIgnoreCase))
                            cmb.Text = ComboText(cmb, st.LastSel);
                        else if (st.LastSel == null && cmb.Text != "")
                            cmb.Text = "";
                        if (tb != null)
                            tb.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
                            {
                                if (tb.Text.Length > 0) tb.SelectAll();
                            }));
                    }
                }
                finally { st.Busy = false; }
            };
            cmb.DropDownOpened += st.DropDownOpened;

            st.DropDownClosed = (s, e) =>
            {
                st.Busy = true;
                try
                {
                    // The filter is cleared first, so the full list is back whatever the outcome
                    // below.
                    if (st.View != null) st.View.Filter = null;
                    var tb = cmb.Template.FindName("PART_EditableTextBox", cmb) as TextBox;
                    string kw = (tb != null ? tb.Text : (cmb.Text ?? "")).Trim();
                    if (st.LastSel != null && string.Equals(kw, ComboText(cmb, st.LastSel), StringComparison.OrdinalIgnoreCase))
                        return;  // 输入 = 已选项显示文本：保持选中
                    // Exact matching ignores case and uses the build-time snapshot; typing "apple"
                    // and closing selects "Apple". Among duplicates the first one wins.
                    var match = st.All.FirstOrDefault(o => string.Equals(ComboText(cmb, o), kw, StringComparison.OrdinalIgnoreCase));
                    if (match != null)
                    {
                        cmb.SelectedItem = match;
                        st.LastSel = match;
                    }
                    else if (st.RevertOnClose && st.LastSel != null)
                    {
                        // Only when RevertOnClose is set is the previous item and its text
                        // restored; otherwise the typed text stays and the selection is not
                        // changed.
                        cmb.SelectedItem = st.LastSel;
                        cmb.Text = ComboText(cmb, st.LastSel);
                    }
                }
                finally { st.Busy = false; }
            };
            cmb.DropDownClosed += st.DropDownClosed;
        }

        /// <summary>
        /// A non-empty DisplayMemberPath is read by reflection as a direct property name, not a
        /// dotted path. A non-string value gives "", so an int Name gives "". A missing property
        /// falls back to ToString.
        /// </summary>
        public static string ComboText(ComboBox cmb, object item)
        {
            if (item == null) return "";
            string dmp = cmb.DisplayMemberPath;
            if (!string.IsNullOrEmpty(dmp))
            {
                var p = item.GetType().GetProperty(dmp);
                if (p != null) return p.GetValue(item) as string ?? "";
            }
            return item.ToString() ?? "";
        }
    }
}
