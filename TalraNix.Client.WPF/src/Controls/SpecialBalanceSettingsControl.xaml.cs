/*
 * Lets the user choose which product categories the special balance may be used for, reading the
 * category tree and the saved choice from the API and writing the choice back. LoadDataAsync turns
 * the flat category list into one CategoryGroup per top-level category, with every descendant
 * flattened beneath it, then fills the bound _groups collection and ticks the saved IDs. Each
 * group listens to its children's IsChecked changes to keep its selected-count text current.
 * Saving collects the ticked group and child IDs and PUTs them, and the save button is enabled
 * only after a load has fully succeeded.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Dialogs;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 专项余额功能设置控件：把类别按层级展示，每个节点前有多选框。
    /// 顶级类别用作"大组"，选中大组 = 整组做允许类别；也可以只选中下级类别。
    /// 保存时把"已选顶级 + 已选下级"汇总成 categoryIds 列表写入后端。
    /// </summary>
    public partial class SpecialBalanceSettingsControl : UserControl
    {
        /// <summary>
        /// The Loaded event can fire again each time the control re-enters the visual tree. This
        /// flag limits automatic loading to the first time, and ReloadData is the way to refresh
        /// afterwards.
        /// </summary>
        private bool _isLoaded;

        /// <summary>
        /// 把一条类别拍平成"能被勾选"的项。
        /// </summary>
        public class CategoryItem : INotifyPropertyChanged
        {
            public int Id { get; set; }
            public int ParentId { get; set; }
            public string Name { get; set; }

            private bool _isChecked;
            public bool IsChecked
            {
                get => _isChecked;
                // Equal values return early, so no notification is raised and the owning group's
                // count is not recomputed.
                set { if (_isChecked == value) return; _isChecked = value; Raise(nameof(IsChecked)); }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            protected void Raise(string prop) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
        }

        /// <summary>
        /// 一个大组：自身是顶级类别 + 它的所有下级（递归拍平）。
        /// </summary>
        public class CategoryGroup : INotifyPropertyChanged
        {
            public int Id { get; set; }
            public string Name { get; set; }

            private bool _isChecked;
            public bool IsChecked
            {
                get => _isChecked;
                set
                {
                    if (_isChecked == value) return;
                    _isChecked = value;
                    Raise(nameof(IsChecked));
                    // The group's own tick counts toward the text, so the count stays right when
                    // only the top-level category is chosen.
                    RefreshCountText();
                }
            }

            public ObservableCollection<CategoryItem> Children { get; } = new ObservableCollection<CategoryItem>();

            private string _checkedCountText = "";
            public string CheckedCountText
            {
                get => _checkedCountText;
                private set { _checkedCountText = value; Raise(nameof(CheckedCountText)); }
            }

            public void AttachChild(CategoryItem child)
            {
                // Each load creates fresh items, so each child is subscribed once, by the group it
                // is attached to.
                child.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == nameof(CategoryItem.IsChecked))
                        RefreshCountText();
                };
                Children.Add(child);
            }

            public void RefreshCountText()
            {
                // For example, a ticked group plus 2 of its 5 children gives n = 3 and the text 已选
                // 3. With nothing ticked the text is empty.
                int n = Children.Count(c => c.IsChecked) + (IsChecked ? 1 : 0);
                CheckedCountText = n > 0 ? $"已选 {n}" : "";
            }

            public event PropertyChangedEventHandler PropertyChanged;
            protected void Raise(string prop) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
        }

        private readonly ObservableCollection<CategoryGroup> _groups = new ObservableCollection<CategoryGroup>();

        public SpecialBalanceSettingsControl()
        {
            InitializeComponent();
            // The binding is set once, and each load clears and refills this same collection
            // instead of replacing it.
            CategoryList.ItemsSource = _groups;
        }

        private async void SpecialBalanceSettingsControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (_isLoaded) return;
            _isLoaded = true;
            await LoadDataAsync();
        }

        public async void ReloadData()
        {
            // Exceptions are swallowed here because LoadDataAsync already reports its own failures
            // through TxtState and an error dialog.
            try { await LoadDataAsync(); } catch { }
        }

        private async Task LoadDataAsync()
        {
            try
            {
                // Save stays disabled until the end of the try block, so any exception along the
                // way leaves it disabled.
                BtnSave.IsEnabled = false;
                TxtState.Text = "加载中...";

                // 1. 拉所有类别，按 parentId 分组，构建"顶级 → 下级们"的两级结构
                string catJson = await ApiHelper.GetAsync("/api/categories", 10000);
                var catObj = JObject.Parse(catJson);
                // A missing or non-array data field yields no categories and therefore no groups.
                var catArray = catObj["data"] as JArray ?? new JArray();

                var allCategories = new List<CategoryItem>();
                foreach (var c in catArray)
                {
                    // A missing parentId becomes 0, which marks the category as top level.
                    allCategories.Add(new CategoryItem
                    {
                        Id = ApiHelper.SafeGetInt(c, "id"),
                        Name = c.Value<string>("name") ?? "",
                        ParentId = c.Value<int?>("parentId") ?? 0,
                    });
                }
                // Only positive parent IDs form child lists and only 0 marks a top level, so an
                // entry with a negative parent, or whose parent is absent from the list, appears
                // in no group. For example, A(1, parent 0), B(2, parent 1) and C(3, parent 2) give
                // one group A with children B and C.
                var childrenByParent = allCategories
                    .Where(x => x.ParentId > 0)
                    .GroupBy(x => x.ParentId)
                    .ToDictionary(g => g.Key, g => g.ToList());

                var topLevel = allCategories.Where(x => x.ParentId == 0).ToList();

                // The groups are cleared before rebuilding so that a reload does not duplicate
                // them.
                _groups.Clear();
                foreach (var top in topLevel)
                {
                    var group = new CategoryGroup { Id = top.Id, Name = top.Name };
                    CollectDescendants(top.Id, childrenByParent, group);
                    _groups.Add(group);
                }

                // 2. 拉当前保存的允许类别列表
                string settingJson = await ApiHelper.GetAsync("/api/special-balance-settings", 10000);
                var setting = JObject.Parse(settingJson);
                var checkedIds = new HashSet<int>();
                // A failed read counts as a failed load, so Save stays disabled and the stored
                // list can't be overwritten with nothing ticked.
                if (setting["success"]?.Value<bool>() != true)
                    throw new Exception(setting["error"]?.ToString() ?? "读取设置失败");
                if (setting["data"] != null)
                {
                    var arr = setting["data"]["categoryIds"] as JArray;
                    if (arr != null)
                        foreach (var v in arr)
                        {
                            // Non-positive IDs are ignored and repeated IDs collapse in the set. A
                            // value that cannot be converted to int throws and is reported as a
                            // load failure.
                            int id = v.Value<int>();
                            if (id > 0) checkedIds.Add(id);
                        }
                }

                // 3. 应用勾选状态：组节点和子节点各自按已保存的 ID 勾选
                foreach (var group in _groups)
                {
                    // IDs that match no group or child tick nothing, but the status text below
                    // still counts them because it counts the whole saved set.
                    group.IsChecked = checkedIds.Contains(group.Id);
                    foreach (var c in group.Children)
                        c.IsChecked = checkedIds.Contains(c.Id);
                }

                TxtState.Text = checkedIds.Count > 0
                    ? $"已配置 {checkedIds.Count} 个类别"
                    : "未配置";

                BtnSave.IsEnabled = true;
            }
            catch (Exception ex)
            {
                TxtState.Text = "加载失败：" + ex.Message;
                ErrorReportDialog.ShowForError(Window.GetWindow(this), "加载失败", ex);
            }
        }

        /// <summary>
        /// Walks the tree depth-first, attaching each child before its own descendants. With B(2)
        /// and D(4) under 1 and C(3) under 2, group 1 receives B, C, D in that order.
        /// </summary>
        private static void CollectDescendants(int parentId, Dictionary<int, List<CategoryItem>> childrenMap, CategoryGroup group)
        {
            if (!childrenMap.TryGetValue(parentId, out var list)) return;
            foreach (var child in list)
            {
                group.AttachChild(child);
                CollectDescendants(child.Id, childrenMap, group);
            }
        }

        // ======== 操作 ========

        private void GroupSelectAll_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag must be a CategoryGroup, otherwise the click does nothing. Each
            // child change fires the group's subscription, so the count text follows.
            if ((sender as FrameworkElement)?.Tag is CategoryGroup g)
            {
                g.IsChecked = true;
                foreach (var c in g.Children) c.IsChecked = true;
            }
        }

        private void GroupClear_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is CategoryGroup g)
            {
                g.IsChecked = false;
                foreach (var c in g.Children) c.IsChecked = false;
            }
        }

        private void GroupCheck_Changed(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is CategoryGroup g)
                g.RefreshCountText();
        }

        /// <summary>
        /// IDs are gathered group by group, with the group's own ID first and then its ticked
        /// children. An empty list is still sent, and the status text then reports special balance
        /// as unavailable.
        /// </summary>
        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // 收集 = 顶级组本身 + 所有下级子节点
            var checkedIds = new List<int>();
            foreach (var g in _groups)
            {
                if (g.IsChecked) checkedIds.Add(g.Id);
                checkedIds.AddRange(g.Children.Where(c => c.IsChecked).Select(c => c.Id));
            }

            try
            {
                BtnSave.IsEnabled = false;
                TxtState.Text = "保存中...";

                // The list is serialised under the key categoryIds, the same key LoadDataAsync
                // reads from data.
                var body = new { categoryIds = checkedIds };
                string resp = await ApiHelper.PutAsync("/api/special-balance-settings", body);
                var obj = JObject.Parse(resp);
                // A missing or false success flag takes the failure branch, which shows whatever
                // the error field holds.
                if (obj["success"]?.Value<bool>() == true)
                {
                    TxtState.Text = checkedIds.Count > 0
                        ? $"已保存，允许 {checkedIds.Count} 个类别"
                        : "已保存，未勾选任何类别（专项余额不可用）";

                    MessageBox.Show("保存成功！", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    TxtState.Text = "保存失败";
                    MessageBox.Show("保存失败：" + obj["error"]?.ToString(), "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                TxtState.Text = "保存失败";
                MessageBox.Show("保存失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // The button is re-enabled whatever the outcome so the user can retry.
                BtnSave.IsEnabled = true;
            }
        }

        public void ApplyTheme(bool isDark) { }
    }
}
