/*
 * Manages a tree of product categories. The full flat list is fetched from the categories API into
 * _allCategories, shaped into a parent/child tree for the TreeView, and can be narrowed by the
 * search box. Selecting a node fills an edit form, and the add buttons switch the same form into
 * new mode. Save or delete calls the API and then reloads the whole list. _selectedNode and
 * _isNewMode are shared between the handlers and decide whether save sends a POST or a PUT, with
 * ParentId 0 meaning a top-level category.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    public partial class CategoryManageControl : UserControl
    {
        /// <summary>
        /// Flat cache of every category as returned by the server. Tree building, filtering, parent
        /// lists and code suggestions all read from it, and each load replaces its contents.
        /// </summary>
        private List<CatNode> _allCategories = new List<CatNode>();
        /// <summary>
        /// Node currently shown in the form. It is null while adding or when nothing is selected,
        /// so save does nothing outside new mode and delete returns early.
        /// </summary>
        private CatNode _selectedNode;
        /// <summary>
        /// True while the form creates a category; it also lets a parent change refresh the
        /// suggested code.
        /// </summary>
        private bool _isNewMode;
        private int _newParentId;

        public class CatNode
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public string Code { get; set; } = "";
            public int ParentId { get; set; }
            /// <summary>
            /// Tree text is the name followed by the code in full-width parentheses when a code
            /// exists; for example, name Fruit with code 03 gives Fruit（03）.
            /// </summary>
            public string DisplayName
            {
                get
                {
                    if (!string.IsNullOrEmpty(Code))
                        return $"{Name}（{Code}）";
                    return Name;
                }
            }
            /// <summary>
            /// Filled either by BuildTree on the cached nodes or by the clone methods during a
            /// search; the loader leaves it empty.
            /// </summary>
            public List<CatNode> Children { get; set; } = new List<CatNode>();
        }

        public CategoryManageControl()
        {
            InitializeComponent();
        }

        private async void CategoryManageControl_Loaded(object sender, RoutedEventArgs e)
        {
            try { await LoadCategoriesAsync(); }
            catch (Exception ex) { MessageBox.Show($"加载商品类别失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Refresh entry for outside callers; load errors are dropped here, while the Loaded
        /// handler shows them.
        /// </summary>
        public async void ReloadData()
        {
            try { await LoadCategoriesAsync(); }
            catch { }
        }

        private async Task LoadCategoriesAsync()
        {
            var json = await ApiHelper.GetAsync("/api/categories", 10000);
            var result = JObject.Parse(json);
            // A response without a data array yields an empty list and so an empty tree.
            var list = result["data"] as JArray ?? new JArray();
            _allCategories.Clear();

            _allCategories.Clear();
            foreach (JObject item in list)
            {
                    // A missing parentId becomes 0, so such a category is shown as top-level.
                    _allCategories.Add(new CatNode
                {
                    Id        = ApiHelper.SafeGetInt(item, "id", 0),
                    Name      = item.Value<string>("name") ?? "",
                    Code      = item.Value<string>("code") ?? "",
                    ParentId  = item.Value<int?>("parentId") ?? 0
                });
            }

            // Rebuilds the tree through the current search text, so a reload keeps any active
            // filter.
            ApplyTreeFilter();
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (SearchPlaceholder != null)
                SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            ApplyTreeFilter();
        }

        private void ApplyTreeFilter()
        {
            // A null SearchBox counts as an empty search.
            string search = (SearchBox?.Text ?? "").Trim();
            if (string.IsNullOrEmpty(search))
            {
                // Without a search the cached nodes themselves are linked and bound, so the tree
                // items are the same objects as in _allCategories.
                var roots = _allCategories.Where(c => c.ParentId == 0).ToList();
                foreach (var r in roots) BuildTree(r);
                CategoryTree.ItemsSource = roots;
                return;
            }

            string lk = search.ToLowerInvariant();
            // With a search, only top-level categories whose subtree holds a match are kept. Each
            // is copied, so the cached nodes keep their full child lists.
            var filtered = _allCategories
                .Where(c => c.ParentId == 0 && SubtreeMatches(c, lk))
                .Select(c => CloneFiltered(c, lk))
                .ToList();
            CategoryTree.ItemsSource = filtered;
        }

        /// <summary>
        /// True if the node or any descendant matches, found by recursively scanning the flat list
        /// for children.
        /// </summary>
        private bool SubtreeMatches(CatNode node, string lk)
        {
            if (NodeMatches(node, lk)) return true;
            return _allCategories.Any(c => c.ParentId == node.Id && SubtreeMatches(c, lk));
        }

        private static bool NodeMatches(CatNode node, string lk)
        {
            // Case-insensitive substring match on the name or the code; the caller has already
            // lower-cased lk.
            if ((node.Name ?? "").ToLowerInvariant().Contains(lk)) return true;
            if (!string.IsNullOrEmpty(node.Code) && node.Code.ToLowerInvariant().Contains(lk)) return true;
            return false;
        }

        private CatNode CloneFiltered(CatNode node, string lk)
        {
            var clone = new CatNode
            {
                Id = node.Id, Name = node.Name, Code = node.Code, ParentId = node.ParentId
            };
            // A matching node keeps its entire subtree, and a non-matching one keeps only child
            // branches that lead to a match. For example, searching apple under Food > Fruit >
            // Apple keeps Food and Fruit as the path and Apple with all its children, and drops
            // the other fruits.
            bool matched = NodeMatches(node, lk);
            foreach (var c in _allCategories.Where(c => c.ParentId == node.Id))
            {
                if (matched)
                    clone.Children.Add(CloneFull(c));
                else if (SubtreeMatches(c, lk))
                    clone.Children.Add(CloneFiltered(c, lk));
            }
            return clone;
        }

        /// <summary>
        /// Deep copy of a node and all its descendants from the flat list, used below a node that
        /// matched.
        /// </summary>
        private CatNode CloneFull(CatNode node)
        {
            var clone = new CatNode
            {
                Id = node.Id, Name = node.Name, Code = node.Code, ParentId = node.ParentId
            };
            foreach (var c in _allCategories.Where(c => c.ParentId == node.Id))
                clone.Children.Add(CloneFull(c));
            return clone;
        }

        private void BuildTree(CatNode node)
        {
            // Children are looked up by ParentId and assigned as a new list, replacing the old
            // one, so repeated calls don't pile up duplicates and the tree reflects the latest
            // load.
            node.Children = _allCategories.Where(c => c.ParentId == node.Id).ToList();
            foreach (var child in node.Children)
                BuildTree(child);
        }

        private void CategoryTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // A null NewValue, as when the selection is cleared, leaves the form unchanged.
            _selectedNode = e.NewValue as CatNode;
            if (_selectedNode == null) return;
            ShowDetail(_selectedNode);
        }

        private void ShowDetail(CatNode node)
        {
            // Cleared before the parent combo is refilled, so the SelectionChanged raised there
            // doesn't overwrite the code box with a suggested code.
            _isNewMode = false;
            _selectedNode = node;
            DetailTitle.Text = "编辑分类";
            EditForm.Visibility = Visibility.Visible;
            // Add-child is offered only for top-level categories, so the form creates at most two
            // levels.
            BtnAddChild.Visibility = node.ParentId == 0 ? Visibility.Visible : Visibility.Collapsed;

            EditNameBox.Text = node.Name;
            EditCodeBox.Text = node.Code ?? "";
            EditParentCombo.Items.Clear();
            EditParentCombo.Items.Add(new ComboBoxItem { Content = "无（一级分类）", Tag = 0 });
            // Possible parents are top-level categories other than the node itself, so a category
            // can't become its own parent.
            foreach (var c in _allCategories.Where(c => c.ParentId == 0 && c.Id != node.Id).ToList())
                EditParentCombo.Items.Add(new ComboBoxItem { Content = c.Name, Tag = c.Id });
            // A child category loses the none entry and can only move under another top-level
            // category. For example, a node with ParentId 5 gets a list of roots only, and the
            // item tagged 5 is selected below.
            if (node.ParentId != 0) EditParentCombo.Items.RemoveAt(0);
            bool found = false;
            foreach (ComboBoxItem item in EditParentCombo.Items)
            {
                if ((int)item.Tag == node.ParentId) { EditParentCombo.SelectedItem = item; found = true; break; }
            }
            // If the parent isn't listed, the first entry is selected instead, and a later save
            // sends that entry as the parent.
            if (!found) EditParentCombo.SelectedIndex = 0;
        }

        private void ShowAddForm(int parentId)
        {
            // Set before the combo is filled, so the SelectionChanged raised there recomputes the
            // code for the selected parent.
            _isNewMode = true;
            _selectedNode = null;
            _newParentId = parentId;
            DetailTitle.Text = parentId == 0 ? "新增分类" : "新增子分类";
            EditForm.Visibility = Visibility.Visible;
            BtnAddChild.Visibility = Visibility.Collapsed;

            EditNameBox.Text = "";
            // Pre-fills the next free code among the parent's children; save also accepts an empty
            // box.
            EditCodeBox.Text = NextCodeForParent(parentId);
            EditParentCombo.Items.Clear();
            EditParentCombo.Items.Add(new ComboBoxItem { Content = "无（一级分类）", Tag = 0 });
            // Unlike editing, every top-level category is listed and the none entry stays
            // available.
            foreach (var c in _allCategories.Where(c => c.ParentId == 0).ToList())
                EditParentCombo.Items.Add(new ComboBoxItem { Content = c.Name, Tag = c.Id });
            bool found = false;
            foreach (ComboBoxItem item in EditParentCombo.Items)
            {
                if ((int)item.Tag == parentId) { EditParentCombo.SelectedItem = item; found = true; break; }
            }
            if (!found) EditParentCombo.SelectedIndex = 0;
            EditNameBox.Focus();
        }

        private async void BtnSaveEdit_Click(object sender, RoutedEventArgs e)
        {
            string name = EditNameBox.Text.Trim();
            if (string.IsNullOrEmpty(name)) { MessageBox.Show("请输入分类名称", "提示", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            string code = EditCodeBox.Text.Trim();
            // The code must be empty or exactly two digits, and an empty code is sent as an empty
            // string.
            if (!string.IsNullOrEmpty(code) && !Regex.IsMatch(code, @"^\d{2}$"))
            {
                MessageBox.Show("类别编码必须为2位数字（00-99），留空则自动生成", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            int parentId = 0;
            // With no selection the category is saved as top-level.
            if (EditParentCombo.SelectedItem is ComboBoxItem selItem)
                parentId = (int)selItem.Tag;

            try
            {
                if (_isNewMode)
                {
                    var payload = new { name = name, parentId = parentId, code = code };
                    var respJson = await ApiHelper.PostAsync("/api/categories", payload);
                    var apiRs = JObject.Parse(respJson);
                    // Only an explicit false counts as failure, so a response without success is
                    // treated as saved. The message prefers error, then message.
                    if (apiRs.Value<bool?>("success") == false)
                    {
                        MessageBox.Show($"保存失败：{apiRs.Value<string>("error") ?? apiRs.Value<string>("message") ?? "未知错误"}", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    MessageBox.Show("添加成功", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else if (_selectedNode != null)
                {
                    var payload = new { name = name, parentId = parentId, code = code };
                    var respJson = await ApiHelper.PutAsync($"/api/categories/{_selectedNode.Id}", payload);
                    var apiRs = JObject.Parse(respJson);
                    if (apiRs.Value<bool?>("success") == false)
                    {
                        MessageBox.Show($"保存失败：{apiRs.Value<string>("error") ?? apiRs.Value<string>("message") ?? "未知错误"}", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    MessageBox.Show("保存成功", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else { return; }

                // The whole list is reloaded before the form is hidden, so the tree shows the
                // server's state.
                await LoadCategoriesAsync();
                EditForm.Visibility = Visibility.Collapsed;
                DetailTitle.Text = "选择一个分类查看详情";
                _selectedNode = null;
                _isNewMode = false;
            }
            catch (Exception ex) { MessageBox.Show($"保存失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private async void BtnDeleteCat_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedNode == null) return;
            if (MessageBox.Show($"确定要删除分类 \"{_selectedNode.Name}\" 吗？", "确认删除", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

            try
            {
                var respJson = await ApiHelper.DeleteAsync($"/api/categories/{_selectedNode.Id}");
                var apiRs = JObject.Parse(respJson);
                // Here only an explicit true counts as success, so a missing flag reports a
                // failure.
                if (apiRs.Value<bool?>("success") == true)
                    MessageBox.Show("删除成功", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                else
                {
                    MessageBox.Show($"删除失败：{apiRs.Value<string>("message") ?? "未知错误"}", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                EditForm.Visibility = Visibility.Collapsed;
                DetailTitle.Text = "选择一个分类查看详情";
                _selectedNode = null;
                await LoadCategoriesAsync();
            }
            catch (Exception ex) { MessageBox.Show($"删除失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void BtnAddRoot_Click(object sender, RoutedEventArgs e) => ShowAddForm(0);

        private void BtnAddChild_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedNode == null) return;
            ShowAddForm(_selectedNode.Id);
        }

        private void EditCodeBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Rejects any typed text that contains a non-digit; length and the two-digit rule are
            // checked on save.
            e.Handled = !Regex.IsMatch(e.Text, @"^[0-9]+$");
        }

        private void EditParentCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // In edit mode a parent change keeps the current code.
            if (!_isNewMode) return;
            if (EditParentCombo.SelectedItem is ComboBoxItem item)
                EditCodeBox.Text = NextCodeForParent((int)item.Tag);
        }

        /// <summary>
        /// Returns the next 2-digit code for a new child under the given parent:
        /// the highest existing 2-digit code among its children plus one.
        /// </summary>
        private string NextCodeForParent(int parentId)
        {
            // Starts at 0, so a parent with no valid coded children gets 01. For example, child
            // codes 03, 07 and ab give a maximum of 7 and so 08, because codes that aren't exactly
            // two digits are skipped.
            int parentVal = 0;
            foreach (var c in _allCategories)
            {
                if (c.ParentId == parentId && !string.IsNullOrEmpty(c.Code) && Regex.IsMatch(c.Code, @"^\d{2}$"))
                {
                    int v = int.Parse(c.Code);
                    if (v > parentVal) parentVal = v;
                }
            }
            int next = parentVal + 1;
            if (next > 99) return ""; // exhausted, let auto-gen handle it
            return next.ToString("D2");
        }

        public void ApplyTheme(bool isDark) { }
    }
}
