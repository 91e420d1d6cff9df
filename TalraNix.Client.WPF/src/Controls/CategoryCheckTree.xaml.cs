/*
 * Shows store categories as an indented list of checkboxes, where checked means shown at the
 * cashier and unchecked means hidden. LoadAsync fetches /api/categories, marks every id not in the
 * given hidden set as checked, and draws the tree depth-first from the roots. A user click
 * cascades the new state to all descendants, then recomputes each ancestor. The _suppress flag
 * stops those programmatic changes from starting further cascades. GetHiddenIds returns the
 * unchecked ids for the caller to save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 分类多选树：
    ///   - 父勾选 → 级联全勾/全取消子级；
    ///   - 子级全部勾选时父级为勾选，否则父级取消勾选。
    ///   收银-品类显示：选中的分类显示，未勾选的隐藏。
    /// </summary>
    public partial class CategoryCheckTree : UserControl
    {
        /// <summary>树节点。</summary>
        private class CatNode
        {
            public int Id;
            public string Name = "";
            /// <summary>
            /// Null marks a root; LoadAsync turns a parentId of 0 or a missing one into null.
            /// </summary>
            public int? ParentId;
            public int Depth;
            /// <summary>
            /// Stays null for a node that RenderNode never reaches.
            /// </summary>
            public CheckBox Box;
        }

        /// <summary>
        /// A flat list; parent and child links are found by scanning for matching ParentId values.
        /// </summary>
        private readonly List<CatNode> _nodes = new List<CatNode>();
        /// <summary>
        /// While true, OnNodeCheckChanged returns at once, so setting boxes in code does not
        /// recurse.
        /// </summary>
        private bool _suppress; // 程序化改值时抑制 Checked/Unchecked 联动

        public CategoryCheckTree() { InitializeComponent(); }

        /// <summary>
        /// 加载分类并按 hiddenIds（不显示的分类 ID）初始化勾选。
        /// 分类取 /api/categories，层级就地缩进绘制。
        /// </summary>
        public async Task LoadAsync(IEnumerable<int> hiddenIds)
        {
            // A null argument hides nothing, so every category starts checked.
            var hidden = new HashSet<int>(hiddenIds ?? Enumerable.Empty<int>());
            // Clearing both lists lets LoadAsync be called again without duplicating nodes or
            // checkboxes.
            _nodes.Clear();
            TreePanel.Children.Clear();
            try
            {
                var resp = JObject.Parse(await ApiHelper.GetAsync("/api/categories", 10000));
                var arr = resp["data"] as JArray ?? new JArray();
                foreach (var c in arr)
                {
                    var pid = c.Value<int?>("parentId");
                    _nodes.Add(new CatNode
                    {
                        Id = ApiHelper.SafeGetInt(c, "id"),
                        Name = c.Value<string>("name") ?? "",
                        ParentId = pid.HasValue && pid.Value != 0 ? pid : null
                    });
                }
            }
            catch { /* 分类加载失败 → 空树，保存时不会误动任何分类 */ }

            // The empty-tree text appears when the fetch failed or returned no categories.
            TxtTreeEmpty.Visibility = _nodes.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            _suppress = true;
            // Only roots start the walk, so a node whose parent id is absent from the list is
            // never drawn, and GetHiddenIds ignores it.
            foreach (var root in _nodes.Where(n => n.ParentId == null).OrderBy(n => n.Id))
                RenderNode(root, 0, hidden);
            _suppress = false;
        }

        private void RenderNode(CatNode node, int depth, HashSet<int> hidden)
        {
            node.Depth = depth;
            var cb = new CheckBox
            {
                Content = node.Name,
                IsChecked = !hidden.Contains(node.Id), // 未被隐藏即判为「显示」
                Margin = new Thickness(depth * 22 + 4, 5, 4, 5),
                FontSize = 14,
                VerticalContentAlignment = VerticalAlignment.Center,
                Tag = node
            };
            cb.Checked += OnNodeCheckChanged;
            cb.Unchecked += OnNodeCheckChanged;
            node.Box = cb;
            TreePanel.Children.Add(cb);
            // Children follow their parent in Id order, so the panel order reads as a pre-order
            // tree.
            foreach (var ch in _nodes.Where(n => n.ParentId == node.Id).OrderBy(n => n.Id))
                RenderNode(ch, depth + 1, hidden);
        }

        private void OnNodeCheckChanged(object sender, RoutedEventArgs e)
        {
            // Without this check, setting descendant boxes below would fire this handler again for
            // each one.
            if (_suppress) return;
            var node = (sender as CheckBox)?.Tag as CatNode;
            if (node == null) return;
            var state = node.Box.IsChecked == true;
            _suppress = true;
            // Unchecking A, whose child B has child C, unchecks both B and C.
            foreach (var d in Descendants(node.Id)) d.Box.IsChecked = state;
            // Ancestors are recomputed after the cascade, so they see the descendants' new states.
            RecalcAncestors(node);
            _suppress = false;
        }

        /// <summary>从节点向上逐级重算：全部子孙勾选=勾，否则=空。</summary>
        private void RecalcAncestors(CatNode node)
        {
            var parent = node.ParentId == null ? null : _nodes.FirstOrDefault(n => n.Id == node.ParentId);
            while (parent != null)
            {
                // A parent is checked only if every descendant is checked: re-checking one of two
                // unchecked children leaves the parent unchecked.
                var allChecked = Descendants(parent.Id).All(d => d.Box.IsChecked == true);
                parent.Box.IsChecked = allChecked;
                // Climbs one level at a time until it reaches a root.
                parent = parent.ParentId == null ? null : _nodes.FirstOrDefault(n => n.Id == parent.ParentId);
            }
        }

        private IEnumerable<CatNode> Descendants(int parentId)
        {
            // Recursive pre-order: each child comes first, then its whole subtree.
            foreach (var child in _nodes.Where(n => n.ParentId == parentId))
            {
                yield return child;
                foreach (var d in Descendants(child.Id)) yield return d;
            }
        }

        /// <summary>取当前未勾选（即不显示）的分类 ID 集合。</summary>
        public HashSet<int> GetHiddenIds()
        {
            var s = new HashSet<int>();
            foreach (var node in _nodes)
                if (node.Box != null && node.Box.IsChecked != true) s.Add(node.Id);
            return s;
        }

        private void BtnCheckAll_Click(object sender, RoutedEventArgs e)
        {
            // Everything is set to the same state, so no cascade is needed and it stays
            // suppressed.
            _suppress = true;
            foreach (var n in _nodes) if (n.Box != null) n.Box.IsChecked = true;
            _suppress = false;
        }

        private void BtnUncheckAll_Click(object sender, RoutedEventArgs e)
        {
            // The same as check-all, but it marks every drawn category hidden.
            _suppress = true;
            foreach (var n in _nodes) if (n.Box != null) n.Box.IsChecked = false;
            _suppress = false;
        }
    }
}
