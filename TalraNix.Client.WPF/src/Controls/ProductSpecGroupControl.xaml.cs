/*
 * Manages spec groups. It loads every group with its SKUs from /api/product-spec-groups into
 * _groups and shows them in GroupList. Selecting a group copies its SKUs into _skus, the grid's
 * source, so edits stay local until saved. The add button switches to new mode, in which the save
 * button POSTs a new group; otherwise save PUTs the selected group. Successful saves and deletes
 * reload the whole list and collapse the edit form. _selectedGroup and _isNewMode together decide
 * what save and delete act on.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 档案 → 规格组：把同一款式的几条商品归成一组，收银台按组露一张卡片，点开再选规格
    /// （收银台从 /api/product-spec-groups/pos 读取）。
    /// </summary>
    public partial class ProductSpecGroupControl : UserControl
    {
        /// <summary>
        /// Null when nothing is selected or while in new mode. Delete does nothing while it is
        /// null.
        /// </summary>
        private SpecGroupInfo _selectedGroup;
        /// <summary>为 true 时保存走新增（POST），否则更新 _selectedGroup（PUT）。</summary>
        private bool _isNewMode;
        /// <summary>
        /// Cleared and rebuilt on every load, then re-bound to GroupList.
        /// </summary>
        private List<SpecGroupInfo> _groups = new List<SpecGroupInfo>();
        /// <summary>
        /// The grid stays bound to this one instance. Later changes use Clear/Add so the grid sees
        /// them.
        /// </summary>
        private ObservableCollection<SkuRow> _skus = new ObservableCollection<SkuRow>();

        /// <summary>表格行：SpecSkuInfo 加一个给勾选框用的布尔视图（ShowSingle 为 0/1）。</summary>
        private class SkuRow : SpecSkuInfo
        {
            /// <summary>
            /// Any ShowSingle value other than 1 reads as unchecked. Checking the box writes
            /// exactly 1, and unchecking writes 0.
            /// </summary>
            public bool IsShowSingle
            {
                get => ShowSingle == 1;
                set => ShowSingle = value ? 1 : 0;
            }
        }

        public ProductSpecGroupControl()
        {
            InitializeComponent();
            // Binding _skus once here is enough, because the collection is never replaced.
            SkuGrid.ItemsSource = _skus;
        }

        private async void ProductSpecGroupControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                await LoadGroupsAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载规格组失败：" + ex.Message, "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Unlike the Loaded handler, this reload swallows every error silently.
        /// </summary>
        public async void ReloadData()
        {
            try { await LoadGroupsAsync(); } catch { }
        }

        private async Task LoadGroupsAsync()
        {
            var json = await ApiHelper.GetAsync("/api/product-spec-groups", 10000);
            // A response without a data array gives an empty group list. A body that is not a JSON
            // object throws, which the callers catch.
            var arr = JObject.Parse(json)["data"] as JArray ?? new JArray();

            _groups.Clear();
            foreach (var g in arr)
            {
                var info = new SpecGroupInfo
                {
                    Id = g.Value<int?>("id") ?? 0,
                    Name = g.Value<string>("name") ?? ""
                };
                if (g["skus"] is JArray skus)
                {
                    foreach (var s in skus)
                    {
                        info.Skus.Add(new SkuRow
                        {
                            Id = s.Value<int?>("id") ?? 0,
                            Name = s.Value<string>("name") ?? "",
                            Barcode = s.Value<string>("barcode") ?? "",
                            SpecValues = s.Value<string>("specValues") ?? "",
                            Price = s.Value<decimal?>("price") ?? 0,
                            ShowSingle = s.Value<int?>("showSingle") ?? 0
                        });
                    }
                }
                _groups.Add(info);
            }

            // GroupList is given the same List instance again, and List raises no change events.
            // Setting null first makes the ListBox re-read the items.
            GroupList.ItemsSource = null;
            GroupList.ItemsSource = _groups;
        }

        private void GroupList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _selectedGroup = GroupList.SelectedItem as SpecGroupInfo;
            // Any selection change, including to null, leaves new mode.
            _isNewMode = false;

            if (_selectedGroup != null)
            {
                DetailTitle.Text = "编辑规格组";
                EditForm.Visibility = Visibility.Visible;
                EditNameBox.Text = _selectedGroup.Name;
                // 编辑的是副本：不保存就不改动列表里的数据
                _skus.Clear();
                // The copy includes ShowSingle, so the check boxes show the stored state.
                foreach (var s in _selectedGroup.Skus)
                    _skus.Add(new SkuRow { Id = s.Id, Name = s.Name, Barcode = s.Barcode, SpecValues = s.SpecValues, Price = s.Price, ShowSingle = s.ShowSingle });
            }
            else
            {
                DetailTitle.Text = "选择一个规格组查看详情";
                EditForm.Visibility = Visibility.Collapsed;
            }
        }

        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            // 先清列表选中：它触发的 SelectionChanged 会把 _isNewMode 复位并收起表单
            GroupList.SelectedItem = null;
            _selectedGroup = null;
            // Set after clearing the selection, because the SelectionChanged raised above would
            // otherwise reset it to false.
            _isNewMode = true;
            DetailTitle.Text = "新增规格组";
            EditForm.Visibility = Visibility.Visible;
            EditNameBox.Text = "";
            _skus.Clear();
            EditNameBox.Focus();
        }

        private void BtnAddSku_Click(object sender, RoutedEventArgs e)
        {
            var picker = new ProductPickerWindow { AllowMultiSelect = true, Owner = Window.GetWindow(this) };
            if (picker.ShowDialog() != true) return;
            var products = picker.SelectedProducts ?? new List<ProductItem>();
            // Fallback for a picker that filled only SelectedProduct even though multi-select was
            // allowed.
            if (products.Count == 0 && picker.SelectedProduct != null)
                products.Add(picker.SelectedProduct);
            foreach (var p in products)
            {
                // 同一商品只进组一次
                if (p == null || p.Id <= 0 || _skus.Any(s => s.Id == p.Id)) continue;
                // Newly added products start with ShowSingle 0, that is, unchecked.
                _skus.Add(new SkuRow { Id = p.Id, Name = p.Name, Barcode = p.Barcode, Price = p.Price, SpecValues = p.Spec ?? "" });
            }
        }

        private void BtnRemoveSku_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.DataContext is SkuRow row)
                _skus.Remove(row);
        }

        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            var name = EditNameBox.Text.Trim();
            if (string.IsNullOrEmpty(name))
            {
                MessageBox.Show("请输入规格组名称", "提示",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Commits a pending cell edit so the last typed spec value is already in _skus when it
            // is read below.
            SkuGrid.CommitEdit(DataGridEditingUnit.Row, true);
            // Only id, specValues and showSingle are sent for each SKU. Name, barcode and price
            // are for display only.
            var skus = _skus.Select(s => new { id = s.Id, specValues = s.SpecValues ?? "", showSingle = s.ShowSingle }).ToList();
            var payload = new { name, skus };

            try
            {
                // With neither new mode nor a selection, no request is sent, but the list still
                // reloads and the form still collapses.
                if (_isNewMode)
                    await ApiHelper.PostAsync("/api/product-spec-groups", payload);
                else if (_selectedGroup != null)
                    await ApiHelper.PutAsync("/api/product-spec-groups/" + _selectedGroup.Id, payload);

                // If the reload throws, the catch below shows the error and the form stays open
                // with its edits.
                await LoadGroupsAsync();
                DetailTitle.Text = "选择一个规格组查看详情";
                EditForm.Visibility = Visibility.Collapsed;
                _selectedGroup = null;
                _isNewMode = false;
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存失败：" + ex.Message, "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedGroup == null) return;

            var result = MessageBox.Show(
                "确定删除规格组「" + _selectedGroup.Name + "」吗？",
                "确认删除", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes) return;

            try
            {
                // The group is removed on the server first. The local list is only refreshed
                // afterwards, by reloading it from the server.
                await ApiHelper.DeleteAsync("/api/product-spec-groups/" + _selectedGroup.Id);
                await LoadGroupsAsync();
                DetailTitle.Text = "选择一个规格组查看详情";
                EditForm.Visibility = Visibility.Collapsed;
                _selectedGroup = null;
            }
            catch (Exception ex)
            {
                MessageBox.Show("删除失败：" + ex.Message, "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Intentionally empty.
        /// </summary>
        public void ApplyTheme(bool isDark)
        {
        }
    }
}
