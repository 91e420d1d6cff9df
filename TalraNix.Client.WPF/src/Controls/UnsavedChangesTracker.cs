/*
 * Decides whether an edit view holds input the user has not saved, by comparing snapshots of its
 * form controls. A snapshot records the name and value of each TextBox, ComboBox, CheckBox and
 * DatePicker found in the visual tree. Until the first key, text or mouse input inside the root, a
 * timer re-captures the baseline every 250 ms, so values filled in while the view loads do not
 * count as edits. After that input, HasUnsavedChanges compares the frozen baseline with a fresh
 * snapshot. MarkSaved takes a new baseline and returns the tracker to its untouched state.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace TalraNix.Client.WPF.Controls
{
    public sealed class UnsavedChangesTracker
    {
        private readonly FrameworkElement _root;
        private readonly DispatcherTimer _baselineTimer;
        /// <summary>
        /// The snapshot that later captures are compared with; it is null until the first timer
        /// tick or MarkSaved.
        /// </summary>
        private List<string> _baseline;
        private bool _baselineReady;
        /// <summary>
        /// Guards against adding the input handlers twice, since Loaded can fire again when the
        /// view is re-shown.
        /// </summary>
        private bool _hooked;
        private bool _userTouched;

        /// <summary>
        /// The constructor is private, so instances come only from Attach and only for types that
        /// pass ShouldTrack.
        /// </summary>
        private UnsavedChangesTracker(FrameworkElement root)
        {
            _root = root;
            _baselineTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _baselineTimer.Tick += (s, e) => RefreshBaselineWhileUntouched();
            _root.Loaded += OnRootLoaded;
            // Unloading stops the timer; OnRootLoaded restarts it if the user has not touched the
            // view yet.
            _root.Unloaded += (s, e) => _baselineTimer.Stop();
        }
        public static bool ShouldTrack(FrameworkElement content)
        {
            if (content == null) return false;
            string n = content.GetType().Name;
            // Matching is by type name suffix and case-sensitive; for example
            // DeliveryTransferEditControl matches "EditControl", while TransferOrderControl
            // matches none of the suffixes.
            return n.EndsWith("EditControl", StringComparison.Ordinal)
                || n.EndsWith("AdjustmentControl", StringComparison.Ordinal)
                || n.EndsWith("FormControl", StringComparison.Ordinal);
        }
        public static UnsavedChangesTracker Attach(FrameworkElement content)
        {
            // Callers get null for untracked content and must check for it.
            return ShouldTrack(content) ? new UnsavedChangesTracker(content) : null;
        }
        public bool HasUnsavedChanges
        {
            get
            {
                try
                {
                    // Nothing counts as changed before a baseline exists or before any user input.
                    if (_root == null || !_baselineReady || !_userTouched) return false;
                    return !SameSnapshot(_baseline, Capture());
                }
                catch
                {
                    // Any failure while capturing is reported as no unsaved changes.
                    return false;
                }
            }
        }

        /// <summary>
        /// Call after a successful save: the current values become the baseline, and the timer
        /// resumes absorbing refreshes until the next user input.
        /// </summary>
        public void MarkSaved()
        {
            _userTouched = false;
            _baseline = Capture();
            _baselineReady = true;
            if (_root != null && _root.IsLoaded) _baselineTimer.Start();
        }

        private void OnRootLoaded(object sender, RoutedEventArgs e)
        {
            if (!_hooked)
            {
                _hooked = true;
                // Passing true registers for events already marked handled by children, so any
                // key, typed text or mouse press anywhere in the root counts as a touch, including
                // clicks that change nothing.
                _root.AddHandler(UIElement.PreviewKeyDownEvent,
                    new KeyEventHandler((s, a) => MarkUserTouched()), true);
                _root.AddHandler(UIElement.PreviewTextInputEvent,
                    new TextCompositionEventHandler((s, a) => MarkUserTouched()), true);
                _root.AddHandler(UIElement.PreviewMouseDownEvent,
                    new MouseButtonEventHandler((s, a) => MarkUserTouched()), true);
            }
            if (!_userTouched) _baselineTimer.Start();
        }

        private void MarkUserTouched()
        {
            // 用户开始输入后，停止后台刷新基线。
            if (_userTouched) return;
            _userTouched = true;
            _baselineTimer.Stop();
        }
        /// <summary>
        /// Timer tick: re-captures the baseline while untouched and stops the timer once input has
        /// happened.
        /// </summary>
        private void RefreshBaselineWhileUntouched()
        {
            if (_root == null || _userTouched) { _baselineTimer.Stop(); return; }
            _baseline = Capture();
            _baselineReady = true;
        }
        /// <summary>
        /// Values are recorded in visual-tree order, e.g. a TextBox named TxtRemark holding "abc"
        /// gives "T|TxtRemark|abc"; the walk also enters each matched control's own children, so
        /// template parts that are TextBoxes are recorded too.
        /// </summary>
        private List<string> Capture()
        {
            var values = new List<string>();
            if (_root == null) return values;
            Walk(_root, v =>
            {
                if (v is TextBox tb)
                {
                    // Search and keyword boxes are skipped so that typing a filter does not count
                    // as an unsaved edit.
                    if (IsTransientName(tb.Name)) return;
                    values.Add("T|" + tb.Name + "|" + tb.Text);
                }
                else if (v is ComboBox cb)
                {
                    // Both the index and the text are recorded, so editing the text of an editable
                    // combo box counts even when the selection stays the same.
                    values.Add("C|" + cb.Name + "|" + cb.SelectedIndex + "|" + cb.Text);
                }
                else if (v is CheckBox ck)
                {
                    values.Add("K|" + ck.Name + "|" + ck.IsChecked);
                }
                else if (v is DatePicker dp)
                {
                    values.Add("D|" + dp.Name + "|" + (dp.SelectedDate.HasValue
                        ? dp.SelectedDate.Value.ToString("yyyy-MM-dd") : ""));
                }
            });
            return values;
        }

        private static bool IsTransientName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            // Substring matching ignores case, so names like "TxtKeyword" or "searchBox" are both
            // skipped.
            return name.IndexOf("Search", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Keyword", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        private static bool SameSnapshot(List<string> a, List<string> b)
        {
            if (ReferenceEquals(a, b)) return true;
            // The comparison is order-sensitive, and a control appearing or disappearing changes
            // the count, which counts as a change.
            if (a == null || b == null || a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++) if (!string.Equals(a[i], b[i], StringComparison.Ordinal)) return false;
            return true;
        }
        private static void Walk(DependencyObject parent, Action<DependencyObject> visit)
        {
            if (parent == null) return;
            int count;
            // GetChildrenCount throws for objects that are not visuals; such a subtree is skipped
            // rather than failing the capture.
            try { count = VisualTreeHelper.GetChildrenCount(parent); }
            catch { return; }
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child == null) continue;
                visit(child);
                // Depth-first pre-order: each child is visited before its own descendants.
                Walk(child, visit);
            }
        }
    }
}
