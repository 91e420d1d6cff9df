/*
 * Manages income and expense documents outside stock through the server API, using three layers
 * that share one Grid cell: the list page, the edit page and the category page, switched by
 * ShowLayer. Reload fetches every order, maps each one onto a BuyOrderRow, filters by the two date
 * pickers and stores the result in _rows; the pager then slices _rows into the list grid page by
 * page. Open loads the store, payment method and category choices, AddLine builds _items, and Save
 * posts the header with its items before returning to the list and reloading. Audit and Delete act
 * on the selected row and reload whatever the outcome. ShowCats and SaveCat list and add
 * categories.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Collections.ObjectModel;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Dialogs;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Themes;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 其它收支单：库存之外的资金项。
    /// 主页面 列表+查询+审核；编辑页 头部(门店+付款方式)+明细(类别+金额)，保存后回主页；另有收支类别维护页。
    /// </summary>
    public class OtherFinanceControl : UserControl
    {
        /// <summary>
        /// Created in the constructor once the grid is placed. Its page callback reads _rows, so
        /// _rows must be filled before Refresh is called.
        /// </summary>
        private PagerBar _pager;

        /// <summary>
        /// Rows are never bound to _rows directly. The pager callback replaces ItemsSource with one
        /// page's slice each time.
        /// </summary>
        private readonly DataGrid _grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, Margin = new Thickness(12) };
        /// <summary>
        /// Starts collapsed. ShowLayer keeps at most one of _edit and _cats visible, and shows the
        /// list root only when neither is.
        /// </summary>
        private readonly StackPanel _edit = new StackPanel { Margin = new Thickness(16), Visibility = Visibility.Collapsed };
        private readonly StackPanel _cats = new StackPanel { Margin = new Thickness(16), Visibility = Visibility.Collapsed };
        /// <summary>
        /// Lines of the document being edited. The edit grid binds to this collection, Open clears
        /// it, and Save serialises it.
        /// </summary>
        private readonly ObservableCollection<FinanceLine> _items = new ObservableCollection<FinanceLine>();
        private ComboBox _store, _pay, _category;
        private DatePicker _from, _to;
        private TextBox _date, _remark, _catName, _amount, _lineRemark;
        private TextBlock _catList;
        /// <summary>
        /// Full filtered result of the last Reload, reusing BuyOrderRow for these documents.
        /// </summary>
        private readonly List<BuyOrderRow> _rows = new List<BuyOrderRow>();
        private DockPanel _listRoot;          // 主页面（列表）根
        private bool _opening;                 // 点「新增」重入保护

        public OtherFinanceControl()
        {
            var root = new DockPanel();
            _listRoot = root;
            var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 12, 12, 0) };
            // Open, ShowCats and Reload return Task, so they are wrapped in async lambdas. Audit,
            // Delete and the other handlers are async void handlers themselves.
            bar.Children.Add(Mk("新增", async (s, e) => await Open()));
            bar.Children.Add(Mk("审核", Audit));
            bar.Children.Add(Mk("删除", Delete));
            bar.Children.Add(Mk("收支类别", async (s, e) => await ShowCats()));
            bar.Children.Add(Mk("刷新", async (s, e) => await Reload()));
            bar.Children.Add(new TextBlock { Text = "日期", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 4, 0) });
            // Both pickers start at today. Their values are read only inside Reload, so a changed
            // range takes effect on the next Reload, for example through 刷新.
            bar.Children.Add(_from = new DatePicker { SelectedDate = DateTime.Today, Width = 110 });
            bar.Children.Add(new TextBlock { Text = "至", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 4, 0) });
            bar.Children.Add(_to = new DatePicker { SelectedDate = DateTime.Today, Width = 110 });
            DockPanel.SetDock(bar, Dock.Top);
            root.Children.Add(bar);

            _grid.Columns.Add(new DataGridTextColumn { Header = "门店", Binding = new Binding("StoreName"), Width = 120 });
            _grid.Columns.Add(new DataGridTextColumn { Header = "单号", Binding = new Binding("DocumentNo"), Width = 150 });
            // The payment method and amount columns show BuyOrderRow's SupplierName and TermDate.
            // Reload fills those with paymentMethodName and the formatted totalAmount.
            _grid.Columns.Add(new DataGridTextColumn { Header = "付款方式", Binding = new Binding("SupplierName"), Width = 100 });
            _grid.Columns.Add(new DataGridTextColumn { Header = "金额", Binding = new Binding("TermDate"), Width = 90 });
            _grid.Columns.Add(new DataGridTextColumn { Header = "状态", Binding = new Binding("StatusText"), Width = 80 });
            _grid.Columns.Add(new DataGridTextColumn { Header = "备注", Binding = new Binding("Remark"), Width = 180 });
            root.Children.Add(_grid);
            _pager = PagerBar.PlaceUnder(_grid);
            // The count function and the page callback both read _rows. For example, page 3 with
            // size 20 skips 40 rows and takes up to 20; a short last page yields fewer.
            _pager.Attach(() => _rows.Count, (page, size) =>
            {
                _grid.ItemsSource = _rows.Skip((page - 1) * size).Take(size).ToList();
            });

            _store = new ComboBox { Width = 150, DisplayMemberPath = "Name", Margin = new Thickness(0, 0, 8, 8) };
            _pay = new ComboBox { Width = 140, DisplayMemberPath = "Name", Margin = new Thickness(0, 0, 8, 8) };
            // The date is plain text in yyyy-MM-dd form, set once when the control is built. Save
            // sends it trimmed, as typed.
            _date = new TextBox { Width = 110, Height = 28, Margin = new Thickness(0, 0, 8, 8), Text = DateTime.Now.ToString("yyyy-MM-dd") };
            _remark = new TextBox { Width = 180, Height = 28, Margin = new Thickness(0, 0, 8, 8) };
            var head = new WrapPanel();
            head.Children.Add(new TextBlock { Text = "门店", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 8) }); head.Children.Add(_store);
            head.Children.Add(new TextBlock { Text = "付款方式", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 8) }); head.Children.Add(_pay);
            head.Children.Add(new TextBlock { Text = "日期", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 8) }); head.Children.Add(_date);
            head.Children.Add(new TextBlock { Text = "备注", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 8) }); head.Children.Add(_remark);
            _edit.Children.Add(new TextBlock { Text = "其它收支。一张单选一种付款方式，明细按收支类别填写金额。", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
            _edit.Children.Add(head);
            _category = new ComboBox { Width = 140, DisplayMemberPath = "Name", Margin = new Thickness(0, 0, 8, 8) };
            // Starts at "0". AddLine parses it on every click.
            _amount = new TextBox { Width = 90, Height = 28, Margin = new Thickness(0, 0, 8, 8), Text = "0" };
            _lineRemark = new TextBox { Width = 160, Height = 28, Margin = new Thickness(0, 0, 8, 8) };
            var line = new WrapPanel();
            line.Children.Add(_category);
            line.Children.Add(_amount);
            line.Children.Add(_lineRemark);
            line.Children.Add(Mk("加一行", AddLine));
            _edit.Children.Add(line);
            var grid = new DataGrid { AutoGenerateColumns = false, Height = 220, ItemsSource = _items };
            grid.Columns.Add(new DataGridTextColumn { Header = "类别", Binding = new Binding("CategoryName"), Width = 140 });
            grid.Columns.Add(new DataGridTextColumn { Header = "金额", Binding = new Binding("Amount"), Width = 90 });
            grid.Columns.Add(new DataGridTextColumn { Header = "备注", Binding = new Binding("Remark"), Width = 180 });
            _edit.Children.Add(grid);
            var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            actions.Children.Add(Mk("保存", Save));
            actions.Children.Add(Mk("返回", (s, e) => ShowLayer(null)));
            _edit.Children.Add(actions);
            _catName = new TextBox { Width = 180, Height = 28, Margin = new Thickness(0, 0, 8, 8) };
            _catList = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
            var catBar = new WrapPanel();
            catBar.Children.Add(new TextBlock { Text = "类别名称", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 8) });
            catBar.Children.Add(_catName);
            catBar.Children.Add(Mk("添加类别", SaveCat));
            catBar.Children.Add(Mk("返回", (s, e) => ShowLayer(null)));
            _cats.Children.Add(new TextBlock { Text = "收支类别", FontSize = 16, FontWeight = FontWeights.SemiBold });
            _cats.Children.Add(catBar);
            _cats.Children.Add(_catList);

            // All three layers occupy the same Grid cell, so only Visibility decides which one
            // appears.
            var host = new Grid();
            host.Children.Add(root);
            host.Children.Add(_edit);
            host.Children.Add(_cats);
            Content = host;
            // WPF can raise Loaded more than once, for example when the control re-enters the
            // visual tree. Each time it repaints the theme and reloads the list.
            Loaded += async (s, e) =>
            {
                ApplyTheme(ThemeManager.IsDark);    // 载入时重刷涂色
                await Reload();
            };
        }

        public void ApplyTheme(bool isDark)
        {
            ThemePainter.Paint(this, isDark);
        }

        private void ShowLayer(StackPanel layer)
        {
            // Passing null shows the list page and collapses both the edit and category layers.
            _edit.Visibility = layer == _edit ? Visibility.Visible : Visibility.Collapsed;
            _cats.Visibility = layer == _cats ? Visibility.Visible : Visibility.Collapsed;
            if (_listRoot != null) _listRoot.Visibility = layer == null ? Visibility.Visible : Visibility.Collapsed;
        }

        private async Task Reload()
        {
            try
            {
                // A missing data array becomes an empty list. A null totalAmount shows as "0.00",
                // and 12.5 shows as "12.50". CreatedAt falls back to bizDate. Any status other
                // than "approved", including a missing one, shows as 未审核.
                var rows = (JObject.Parse(await ApiHelper.GetAsync("/api/other-finance/orders"))["data"] as JArray ?? new JArray())
                    .Select(r => new BuyOrderRow
                    {
                        Id = r.Value<int>("id"),
                        DocumentNo = r.Value<string>("documentNo"),
                        StoreName = r.Value<string>("storeName"),
                        SupplierName = r.Value<string>("paymentMethodName"),
                        TermDate = (r.Value<double?>("totalAmount") ?? 0).ToString("0.00"),
                        CreatedAt = r.Value<string>("createdAt") ?? r.Value<string>("bizDate"),
                        StatusText = r.Value<string>("status") == "approved" ? "已审核" : "未审核",
                        Remark = r.Value<string>("remark")
                    })
                    .Where(r => DocListDay.Hit(r.CreatedAt, _from, _to))
                    .ToList();
                // _rows is refilled in place rather than replaced, because the pager's closures
                // hold this same list.
                _rows.Clear(); _rows.AddRange(rows);
                // The pager is reset before refreshing so that it redraws against the new row
                // count.
                if (_pager != null) { _pager.Reset(); _pager.Refresh(); }
            }
            catch (Exception ex) { MessageBox.Show("加载其它收支列表失败：" + ex.Message + "\n请检查服务端连接后点「刷新」重试。"); }
        }

        private async Task Open()
        {
            // A second click while an earlier Open is still awaiting returns at once, so the loads
            // do not overlap.
            if (_opening) return;                         // 连点「新增」后台任务没按序完成
            _opening = true;
            try
            {
                // The form is cleared and shown before the loads start. The combo boxes stay
                // disabled until the lists arrive.
                _items.Clear();
                ShowLayer(_edit);
                _store.IsEnabled = false; _pay.IsEnabled = false; _category.IsEnabled = false;
                try
            {
                // The three requests run one after another. If one throws, the later ones are not
                // made and any lists already assigned stay in place.
                _store.ItemsSource = BuyOrderControl.ReadStores(await ApiHelper.GetAsync("/api/stores?scope=view"), "view");
                _pay.ItemsSource = BuyOrderControl.ReadBackOfficePayMethods(await ApiHelper.GetAsync("/api/payment-methods"));
                _category.ItemsSource = BuyOrderControl.ReadNames(await ApiHelper.GetAsync("/api/other-finance/categories"));
                    // A store is preselected only when ReadStores returns a List<IdName> with
                    // exactly one entry.
                    if (_store.ItemsSource is List<IdName> ss && ss.Count == 1) _store.SelectedItem = ss[0];
            }
            catch (Exception ex) { ErrorReportDialog.ShowForError(Window.GetWindow(this), "门店/付款方式/类别加载失败", ex, "请点「返回」后重试。"); }
            finally { _store.IsEnabled = true; _pay.IsEnabled = true; _category.IsEnabled = true; }
            }
            finally { _opening = false; }
        }

        private void AddLine(object s, RoutedEventArgs e)
        {
            if (!(_category.SelectedItem is IdName c)) { MessageBox.Show("请选择类别"); return; }
            // Text that fails to parse leaves amount at 0. The inputs are not cleared, so repeated
            // clicks add duplicate lines.
            double.TryParse(_amount.Text, out double amount);
            _items.Add(new FinanceLine { CategoryId = c.Id, CategoryName = c.Name ?? "", Amount = amount, Remark = _lineRemark.Text ?? "" });
        }

        private async void Save(object s, RoutedEventArgs e)
        {
            try
            {
                var store = _store.SelectedItem as IdName;
                var pay = _pay.SelectedItem as IdName;
                // The payment method is checked before the store, so with neither selected the
                // user is asked for the payment method first.
                if (pay == null) { MessageBox.Show("请选择付款方式"); return; }
                if (store == null) { MessageBox.Show("请选择门店"); return; }
                // Operator fields come from CurrentSession. An empty _items is posted as an empty
                // items array.
                var obj = new JObject
                {
                    ["storeId"] = store.Id, ["storeName"] = store.Name ?? "",
                    ["paymentMethodId"] = pay.Id, ["paymentMethodName"] = pay.Name ?? "",
                    ["bizDate"] = _date.Text.Trim(), ["remark"] = _remark.Text.Trim(),
                    ["operatorId"] = CurrentSession.UserId, ["operatorName"] = CurrentSession.DisplayName,
                    ["items"] = new JArray(_items.Select(it => new JObject
                    {
                        ["categoryId"] = it.CategoryId, ["categoryName"] = it.CategoryName,
                        ["amount"] = it.Amount, ["remark"] = it.Remark
                    }))
                };
                var resp = JObject.Parse(await ApiHelper.PostAsync("/api/other-finance/orders", obj.ToString()));
                // Only an explicit success of true returns to the list. A false or missing flag
                // shows the error and stays on the edit page with _items kept.
                if (resp.Value<bool?>("success") == true) { ShowLayer(null); await Reload(); return; }
                MessageBox.Show(resp.Value<string>("error") ?? "保存失败");
            }
            catch (Exception ex) { MessageBox.Show("保存失败：" + ex.Message); }
        }

        private async void Audit(object s, RoutedEventArgs e)
        {
            // With no row selected, nothing is posted and no reload happens.
            if (!(_grid.SelectedItem is BuyOrderRow row)) return;
            try
            {
                var obj = new JObject { ["id"] = row.Id, ["auditorId"] = CurrentSession.UserId, ["auditorName"] = CurrentSession.DisplayName };
                var resp = JObject.Parse(await ApiHelper.PostAsync("/api/other-finance/orders/audit", obj.ToString()));
                if (resp.Value<bool?>("success") != true) MessageBox.Show(resp.Value<string>("error") ?? "审核失败");
            }
            catch (Exception ex) { MessageBox.Show("审核失败：" + ex.Message); }
            // Placed outside the try, so the list is reloaded even after a failed or rejected
            // audit.
            await Reload();
        }

        private async void Delete(object s, RoutedEventArgs e)
        {
            if (!(_grid.SelectedItem is BuyOrderRow row)) return;
            try
            {
                // The id travels in the query string, not in a body.
                var resp = JObject.Parse(await ApiHelper.DeleteAsync("/api/other-finance/orders?id=" + row.Id));
                if (resp.Value<bool?>("success") != true) MessageBox.Show(resp.Value<string>("error") ?? "删除失败");
            }
            catch (Exception ex) { MessageBox.Show("删除失败：" + ex.Message); }
            // Runs after failures too, just like Audit.
            await Reload();
        }

        private async Task ShowCats()
        {
            try
            {
                // Fetched fresh on every call, so a category added through SaveCat appears here.
                var cats = JObject.Parse(await ApiHelper.GetAsync("/api/other-finance/categories"))["data"] as JArray ?? new JArray();
                // Names are joined with 、. An empty array shows 还没有类别 instead.
                _catList.Text = cats.Count == 0 ? "还没有类别" : string.Join("、", cats.Select(c => c.Value<string>("name")));
                ShowLayer(_cats);
            }
            catch (Exception ex) { MessageBox.Show("加载类别失败：" + ex.Message); }
        }

        private async void SaveCat(object s, RoutedEventArgs e)
        {
            try
            {
                // A blank name is posted as an empty string; the server's reply decides the
                // outcome.
                var obj = new JObject { ["name"] = _catName.Text.Trim() };
                var resp = JObject.Parse(await ApiHelper.PostAsync("/api/other-finance/categories", obj.ToString()));
                if (resp.Value<bool?>("success") != true) { MessageBox.Show(resp.Value<string>("error") ?? "保存失败"); return; }
                // Cleared only after a successful save. ShowCats then refetches and re-renders the
                // list.
                _catName.Text = "";
                await ShowCats();
            }
            catch (Exception ex) { MessageBox.Show("保存失败：" + ex.Message); }
        }

        /// <summary>
        /// Every toolbar and form button gets the same margin and padding, with its click handler
        /// attached at creation.
        /// </summary>
        private static Button Mk(string text, RoutedEventHandler click)
        {
            var b = new Button { Content = text, Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(14, 6, 14, 6) };
            b.Click += click;
            return b;
        }
    }

    /// <summary>
    /// Plain data holder. Code defaults to an empty string, while Name stays null until it is set.
    /// </summary>
    public class BrandItem
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Code { get; set; } = "";
        public int SortOrder { get; set; }
    }
}
