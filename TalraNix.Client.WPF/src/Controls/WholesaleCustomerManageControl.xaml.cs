/*
 * Fetches wholesale customers from the server, filters them on the client and edits them in a form
 * that opens as a tab in MainWindow. On load, categories are fetched first, which fills the
 * category filter combo and the editor's category list. Customers are then fetched into
 * _customers, and RefreshView rebuilds the grid from that cache by applying each filter box in
 * turn. Add, double-click and the row edit button all go through OpenCustomerDialog, which builds
 * the form in code, keys the tab by customer id, and on save posts or puts, closes the tab and
 * reloads. Delete asks for confirmation, calls the delete endpoint and reloads.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 批发客户管理页（批发客户资料：编码、客户名称、类别、取价方式、电话、地址、联系人、营业执照名称、统一社会信用代码）
    /// </summary>
    public partial class WholesaleCustomerManageControl : UserControl
    {
        /// <summary>
        /// Unfiltered cache of the last successful fetch; RefreshView only projects it into the
        /// grid and never changes it, so changing a filter needs no new request.
        /// </summary>
        private List<WholesaleCustomerItem> _customers = new List<WholesaleCustomerItem>();
        /// <summary>
        /// Filled in place by LoadCategoriesAsync. The filter combo gets a copy with an "all" entry
        /// in front, while each editor's category combo binds to this same list instance.
        /// </summary>
        private List<WholesaleCategoryItem> _categories = new List<WholesaleCategoryItem>();

        public WholesaleCustomerManageControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Errors from LoadCustomersAsync surface here as a message box; LoadCategoriesAsync
        /// catches its own errors, so a category failure alone shows nothing.
        /// </summary>
        private async void WholesaleCustomerManageControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Categories load first so the category filter already has its "all" item selected
                // when LoadCustomersAsync ends in RefreshView.
                await LoadCategoriesAsync();
                await LoadCustomersAsync();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("加载批发客户失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 对外刷新：重新加载分类 + 客户档案
        /// </summary>
        public async void ReloadData()
        {
            // Each load is wrapped on its own, so a failed category fetch does not stop the
            // customer fetch; all failures here are silent. Being async void, callers cannot await
            // it or observe its completion.
            try { await LoadCategoriesAsync(); } catch { }
            try { await LoadCustomersAsync(); } catch { }
        }

        /// <summary>
        /// Reads the "data" array of the response; a missing or non-array "data" gives an empty
        /// category list. The list is cleared only after the response parses, so a failed request
        /// keeps the previous categories, while a bad element mid-loop leaves a partial list.
        /// </summary>
        private async System.Threading.Tasks.Task LoadCategoriesAsync()
        {
            try
            {
                var json = await ApiHelper.GetAsync("/api/wholesale-categories");
                var root = Newtonsoft.Json.Linq.JObject.Parse(json);
                var data = root["data"] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray();
                _categories.Clear();
                // Each element is cast to JObject, so a non-object element throws and is swallowed
                // by the catch below.
                foreach (Newtonsoft.Json.Linq.JObject item in data)
                {
                    _categories.Add(new WholesaleCategoryItem
                    {
                        Id = ApiHelper.SafeGetInt(item, "id"),
                        Name = item.Value<string>("name") ?? "",
                        Code = item.Value<string>("code") ?? ""
                    });
                }
            }
            catch { }

            // Runs even when the fetch failed, so the filter combo always gets at least the "all"
            // entry. Resetting SelectedIndex to 0 drops any category filter the user had chosen,
            // on every reload.
            try
            {
                // 筛选条件的类别下拉：第一项“全部类别”(Id=0) + 字典项
                var filterItems = new List<WholesaleCategoryItem>
                {
                    new WholesaleCategoryItem { Id = 0, Name = "全部类别" }
                };
                filterItems.AddRange(_categories);
                FilterCategory.ItemsSource = filterItems;
                FilterCategory.SelectedIndex = 0;
            }
            catch { }
        }

        /// <summary>
        /// Unlike the category load this has no catch, so errors reach the caller: the Loaded
        /// handler, delete and save show them, while ReloadData swallows them. _customers is
        /// cleared only after the response parses, so a failed request keeps the old rows.
        /// </summary>
        private async System.Threading.Tasks.Task LoadCustomersAsync()
        {
            var json = await ApiHelper.GetAsync("/api/wholesale-customers");
            var root = Newtonsoft.Json.Linq.JObject.Parse(json);
            var data = root["data"] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray();

            _customers.Clear();
            foreach (Newtonsoft.Json.Linq.JObject item in data)
            {
                _customers.Add(new WholesaleCustomerItem
                {
                    Id = ApiHelper.SafeGetInt(item, "id"),
                    Name = item.Value<string>("name") ?? "",
                    Code = item.Value<string>("code") ?? "",
                    CategoryId = ApiHelper.SafeGetInt(item, "categoryId"),
                    CategoryName = item.Value<string>("categoryName") ?? "",
                    Phone = item.Value<string>("phone") ?? "",
                    Address = item.Value<string>("address") ?? "",
                    ContactName = item.Value<string>("contactName") ?? "",
                    BusinessLicense = item.Value<string>("businessLicense") ?? "",
                    CreditCode = item.Value<string>("creditCode") ?? "",
                    PriceMode = ApiHelper.SafeGetInt(item, "priceMode")
                });
            }
            RefreshView();
        }

        private void RefreshView()
        {
            // Before the control is loaded the filter controls may not be ready; the Loaded
            // handler fills the grid once IsLoaded is true.
            if (CustomerGrid == null || !IsLoaded) return;
            // Filters are chained lazily with Where, so a row must match every non-empty filter.
            // Text filters trim the keyword and match a substring, ignoring case; for example,
            // "ab" matches code "XAB01".
            IEnumerable<WholesaleCustomerItem> filtered = _customers;
            var codeKw = FilterCode.Text?.Trim() ?? "";
            if (codeKw.Length > 0) filtered = filtered.Where(c => (c.Code ?? "").IndexOf(codeKw, System.StringComparison.OrdinalIgnoreCase) >= 0);
            var nameKw = FilterName.Text?.Trim() ?? "";
            if (nameKw.Length > 0) filtered = filtered.Where(c => (c.Name ?? "").IndexOf(nameKw, System.StringComparison.OrdinalIgnoreCase) >= 0);
            // 0 means the "全部类别" entry or no selection and filters nothing; a positive id keeps
            // only rows with exactly that CategoryId.
            var catId = FilterCategory.SelectedValue is int cid ? cid : 0;
            if (catId > 0) filtered = filtered.Where(c => c.CategoryId == catId);
            // Example: SelectedIndex 3 keeps rows with PriceMode 2. Index 0 or -1 (nothing
            // selected) leaves the rows unfiltered.
            var modeIdx = FilterPriceMode.SelectedIndex; // 0=全部，其余项对应取价方式 (索引 - 1)
            if (modeIdx > 0) filtered = filtered.Where(c => c.PriceMode == (modeIdx - 1));
            var phoneKw = FilterPhone.Text?.Trim() ?? "";
            if (phoneKw.Length > 0) filtered = filtered.Where(c => (c.Phone ?? "").IndexOf(phoneKw, System.StringComparison.OrdinalIgnoreCase) >= 0);
            var contactKw = FilterContact.Text?.Trim() ?? "";
            if (contactKw.Length > 0) filtered = filtered.Where(c => (c.ContactName ?? "").IndexOf(contactKw, System.StringComparison.OrdinalIgnoreCase) >= 0);
            var addrKw = FilterAddress.Text?.Trim() ?? "";
            if (addrKw.Length > 0) filtered = filtered.Where(c => (c.Address ?? "").IndexOf(addrKw, System.StringComparison.OrdinalIgnoreCase) >= 0);
            // ToList runs the whole chain once now, against the keyword values read above.
            var list = filtered.ToList();
            // Clearing ItemsSource first makes the grid drop its old rows before it binds to the
            // new list.
            CustomerGrid.ItemsSource = null;
            CustomerGrid.ItemsSource = list;
        }

        /// <summary>
        /// Shared by the filter inputs; it ignores changes raised while the control is still being
        /// built, before it is loaded.
        /// </summary>
        private void Filter_Changed(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            RefreshView();
        }

        /// <summary>
        /// Hides columns by width. At 700 px the category, contact and address columns are hidden
        /// but price mode stays; below 620 px price mode is hidden too. The null checks cover size
        /// events that arrive before the columns exist.
        /// </summary>
        private void CustomerGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                var w = e.NewSize.Width;
                // 宽度不足以放下所有列时按优先级先收起不重要的列
                System.Windows.Visibility v = w >= 820 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                if (ColCategory != null) ColCategory.Visibility = v;
                if (ColContact != null) ColContact.Visibility = v;
                if (ColAddress != null) ColAddress.Visibility = v;
                if (ColPriceMode != null) ColPriceMode.Visibility = w >= 620 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            }
            catch { }
        }

        /// <summary>
        /// Clears every filter input, then refreshes once explicitly, so the grid shows the cleared
        /// filters whichever change events fire.
        /// </summary>
        private void BtnResetFilter_Click(object sender, RoutedEventArgs e)
        {
            FilterCode.Text = "";
            FilterName.Text = "";
            FilterPhone.Text = "";
            FilterContact.Text = "";
            FilterAddress.Text = "";
            FilterCategory.SelectedIndex = 0;
            FilterPriceMode.SelectedIndex = 0;
            RefreshView();
        }

        /// <summary>
        /// Passing null makes OpenCustomerDialog build an empty form for a new customer.
        /// </summary>
        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            OpenCustomerDialog(null);
        }

        private void CustomerGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Acts only when a row is selected; the selected item is the customer shown in that
            // row.
            var selected = CustomerGrid.SelectedItem as WholesaleCustomerItem;
            if (selected != null)
            {
                OpenCustomerDialog(selected);
            }
        }

        private void BtnEditItem_Click(object sender, RoutedEventArgs e)
        {
            // Row buttons carry their customer in Tag. A sender without a WholesaleCustomerItem
            // there does nothing.
            var btn = sender as Button;
            if (btn?.Tag is WholesaleCustomerItem customer)
                OpenCustomerDialog(customer);
        }

        private async void BtnDeleteItem_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            // Same Tag convention as the edit button; anything else is ignored.
            if (!(btn?.Tag is WholesaleCustomerItem customer)) return;

            var result = MessageBox.Show($"确定删除批发客户「{customer.Name}」吗？", "确认删除", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes) return;

            try
            {
                // Deletes by id in the query string, then reloads the list from the server instead
                // of removing the row locally.
                await ApiHelper.DeleteAsync($"/api/wholesale-customers?id={customer.Id}");
                await LoadCustomersAsync();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("删除失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ===== 主题样式工具 =====
        private static TextBlock MakeLabel(string text)
        {
            // SetResourceReference keeps the brush tied to the "TextSecondary" resource, so it
            // follows theme resource changes at runtime.
            var label = new TextBlock
            {
                Text = text,
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 4)
            };
            label.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
            return label;
        }

        /// <summary>
        /// Read-only boxes use muted subtle brushes and editable ones use the input brushes, all as
        /// resource references.
        /// </summary>
        private static TextBox MakeTextBox(string value = "", bool isReadOnly = false)
        {
            var tb = new TextBox
            {
                FontSize = 13,
                Padding = new Thickness(8, 6, 8, 6),
                BorderThickness = new Thickness(1),
                Text = value,
                IsReadOnly = isReadOnly
            };
            if (isReadOnly)
            {
                tb.SetResourceReference(Control.BackgroundProperty, "SubtleBg");
                tb.SetResourceReference(Control.ForegroundProperty, "TextMuted");
                tb.SetResourceReference(Control.BorderBrushProperty, "Border");
            }
            else
            {
                tb.SetResourceReference(Control.BackgroundProperty, "InputBg");
                tb.SetResourceReference(Control.ForegroundProperty, "InputFg");
                tb.SetResourceReference(Control.BorderBrushProperty, "InputBorder");
            }
            return tb;
        }

        /// <summary>
        /// SelectedValue is set after ItemsSource so it can be matched through SelectedValuePath. A
        /// null value, or one with no matching item, leaves the combo with nothing selected.
        /// </summary>
        private static ComboBox MakeComboBox(System.Collections.IEnumerable itemsSource, string displayMember, string selectedValuePath, object selectedValue = null)
        {
            var combo = new ComboBox
            {
                FontSize = 13,
                Padding = new Thickness(8, 6, 8, 6),
                BorderThickness = new Thickness(1),
                DisplayMemberPath = displayMember,
                SelectedValuePath = selectedValuePath,
                ItemsSource = itemsSource
            };
            combo.SetResourceReference(Control.BackgroundProperty, "InputBg");
            combo.SetResourceReference(Control.ForegroundProperty, "InputFg");
            combo.SetResourceReference(Control.BorderBrushProperty, "InputBorder");
            if (selectedValue != null)
            {
                combo.SelectedValue = selectedValue;
            }
            return combo;
        }

        private void OpenCustomerDialog(WholesaleCustomerItem customer)
        {
            // Returns silently when the control is not hosted in MainWindow, because the form can
            // only open as one of its tabs.
            var mainWin = Window.GetWindow(this) as MainWindow;
            if (mainWin == null) return;

            var isNew = customer == null;
            // The key names the tab both when it opens and when it closes. Example: customer id 42
            // gives "wh_customer_edit_42"; every new-customer form shares "wh_customer_edit_new".
            var tabKey = isNew ? "wh_customer_edit_new" : $"wh_customer_edit_{customer.Id}";
            var title = isNew ? "新增批发客户" : "编辑批发客户";

            var panel = new StackPanel { Margin = new Thickness(24), MaxWidth = 720, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };

            // 第一行：左列 客户名称 / 所属类别 / 取价方式 / 编码，右列 联系电话 / 联系人 / 地址
            var row1 = new Grid { Margin = new Thickness(0, 0, 0, 16) };
            row1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var spLeft = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };
            var spRight = new StackPanel { Margin = new Thickness(8, 0, 0, 0) };

            spLeft.Children.Add(MakeLabel("客户名称 *"));
            var txtName = MakeTextBox(customer?.Name ?? "");
            spLeft.Children.Add(txtName);
            // Empty 6 pt text block used as vertical spacing between fields.
            spLeft.Children.Add(new TextBlock { Text = "", FontSize = 6 });

            spLeft.Children.Add(MakeLabel("所属类别"));
            // For a new customer CategoryId is null, so no category is selected and save sends 0.
            var comboCategory = MakeComboBox(_categories, "Name", "Id", customer?.CategoryId);
            spLeft.Children.Add(comboCategory);
            spLeft.Children.Add(new TextBlock { Text = "", FontSize = 6 });

            spLeft.Children.Add(MakeLabel("取价方式"));
            // Ids 0–3 match the names produced by WholesaleCustomerItem.PriceModeName. A new
            // customer starts at 0.
            var comboPriceMode = MakeComboBox(new[]
            {
                new LabelValueOption { Id = 0, Name = "批发价（默认）" },
                new LabelValueOption { Id = 1, Name = "零售价" },
                new LabelValueOption { Id = 2, Name = "上次价格" },
                new LabelValueOption { Id = 3, Name = "配送价" }
            }, "Name", "Id", customer?.PriceMode ?? 0);
            comboPriceMode.ToolTip = "开单（批发出库单）时该客户默认取哪个价格档：\n上次价格 = 该客户最近一次买该商品的成交价（查不到时回退批发价）";
            spLeft.Children.Add(comboPriceMode);
            spLeft.Children.Add(new TextBlock { Text = "", FontSize = 6 });

            spLeft.Children.Add(MakeLabel("编码"));
            // Read-only; a new customer shows placeholder text. Neither payload sends a code, so
            // this form never changes it.
            var txtCode = MakeTextBox(customer?.Code ?? "自动生成", true);
            spLeft.Children.Add(txtCode);

            spRight.Children.Add(MakeLabel("联系电话"));
            var txtPhone = MakeTextBox(customer?.Phone ?? "");
            spRight.Children.Add(txtPhone);
            spRight.Children.Add(new TextBlock { Text = "", FontSize = 6 });

            spRight.Children.Add(MakeLabel("联系人"));
            var txtContact = MakeTextBox(customer?.ContactName ?? "");
            spRight.Children.Add(txtContact);
            spRight.Children.Add(new TextBlock { Text = "", FontSize = 6 });

            spRight.Children.Add(MakeLabel("地址"));
            var txtAddress = MakeTextBox(customer?.Address ?? "");
            spRight.Children.Add(txtAddress);

            row1.Children.Add(spLeft);
            row1.Children.Add(spRight);
            Grid.SetColumn(spLeft, 0);
            Grid.SetColumn(spRight, 1);

            panel.Children.Add(row1);

            // 第二行：营业执照名称 / 统一社会信用代码
            var row2 = new Grid { Margin = new Thickness(0, 0, 0, 16) };
            row2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var spL2 = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };
            var spR2 = new StackPanel { Margin = new Thickness(8, 0, 0, 0) };
            spL2.Children.Add(MakeLabel("营业执照名称"));
            var txtLicense = MakeTextBox(customer?.BusinessLicense ?? "");
            spL2.Children.Add(txtLicense);
            spR2.Children.Add(MakeLabel("统一社会信用代码"));
            var txtCredit = MakeTextBox(customer?.CreditCode ?? "");
            spR2.Children.Add(txtCredit);
            row2.Children.Add(spL2);
            row2.Children.Add(spR2);
            Grid.SetColumn(spL2, 0);
            Grid.SetColumn(spR2, 1);
            panel.Children.Add(row2);

            // 按钮
            var btnArea = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            // FindResource throws if the "PrimaryButton" style cannot be found from this control.
            var saveBtn = new Button
            {
                Content = "保存",
                Style = (System.Windows.Style)FindResource("PrimaryButton"),
                Padding = new Thickness(24, 8, 24, 8),
                Margin = new Thickness(0, 0, 8, 0)
            };
            var cancelBtn = new Button
            {
                Content = "取消",
                Style = (System.Windows.Style)FindResource("SecondaryButton"),
                Padding = new Thickness(24, 8, 24, 8)
            };

            // The handler captures the field controls, isNew and customer as they were when the
            // form opened; each open form saves independently.
            saveBtn.Click += async (s, ev) =>
            {
                var name = txtName.Text.Trim();
                // Only the name is required. The other text fields may be empty and are sent
                // trimmed.
                if (string.IsNullOrEmpty(name))
                {
                    MessageBox.Show("请输入客户名称", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // No selection gives 0 for the category; price mode falls back to 0, the wholesale
                // price.
                int categoryId = comboCategory.SelectedValue is int cid ? cid : 0;
                int priceMode = comboPriceMode.SelectedValue is int pm ? pm : 0;

                try
                {
                    // A new customer is POSTed without an id; an edit is PUT with the customer's
                    // id to the same path.
                    if (isNew)
                    {
                        var postData = new
                        {
                            name,
                            categoryId,
                            phone = txtPhone.Text.Trim(),
                            address = txtAddress.Text.Trim(),
                            contactName = txtContact.Text.Trim(),
                            businessLicense = txtLicense.Text.Trim(),
                            creditCode = txtCredit.Text.Trim(),
                            priceMode
                        };
                        await ApiHelper.PostAsync("/api/wholesale-customers", postData);
                    }
                    else
                    {
                        var putData = new
                        {
                            id = customer.Id,
                            name,
                            categoryId,
                            phone = txtPhone.Text.Trim(),
                            address = txtAddress.Text.Trim(),
                            contactName = txtContact.Text.Trim(),
                            businessLicense = txtLicense.Text.Trim(),
                            creditCode = txtCredit.Text.Trim(),
                            priceMode
                        };
                        await ApiHelper.PutAsync("/api/wholesale-customers", putData);
                    }
                    // The tab closes before the reload. A reload exception falls into the same
                    // catch and shows its message after the tab is gone.
                    mainWin.CloseCustomTab(tabKey);
                    await LoadCustomersAsync();
                }
                catch (System.Exception ex)
                {
                    MessageBox.Show("保存失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            };

            // Cancel closes the tab without saving.
            cancelBtn.Click += (s, ev) => mainWin.CloseCustomTab(tabKey);

            btnArea.Children.Add(saveBtn);
            btnArea.Children.Add(cancelBtn);
            panel.Children.Add(btnArea);

            // Card frame whose colours come from theme resources; the scroll viewer lets the form
            // scroll when the tab is shorter than the panel.
            var border = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(4)
            };
            border.SetResourceReference(Border.BackgroundProperty, "CardBg");
            border.SetResourceReference(Border.BorderBrushProperty, "Border");

            var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            scroll.Content = panel;
            border.Child = scroll;

            // Hands the built form to MainWindow as a tab under tabKey.
            mainWin.OpenCustomTab(tabKey, title, border, "archive");
        }

        /// <summary>
        /// Does nothing here; every brush in this control comes from resource references.
        /// </summary>
        public void ApplyTheme(bool isDark) { }
    }

    /// <summary>
    /// 批发客户数据模型
    /// </summary>
    public class WholesaleCustomerItem
    {
        /// <summary>
        /// Server id; delete and PUT send it, and the editor tab key is built from it.
        /// </summary>
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Code { get; set; } = "";
        public int CategoryId { get; set; }
        public string CategoryName { get; set; } = "";
        public string Phone { get; set; } = "";
        public string Address { get; set; } = "";
        public string ContactName { get; set; } = "";
        public string BusinessLicense { get; set; } = "";
        public string CreditCode { get; set; } = "";
        public int PriceMode { get; set; }
        /// <summary>
        /// Maps 1, 2 and 3 to their names; any other value, such as 0 or 7, shows as 批发价.
        /// </summary>
        public string PriceModeName => PriceMode == 1 ? "零售价" : (PriceMode == 2 ? "上次价格" : (PriceMode == 3 ? "配送价" : "批发价"));
    }

    /// <summary>
    /// 通用 Id + Name 选项（取价方式下拉）
    /// </summary>
    public class LabelValueOption
    {
        /// <summary>
        /// Used as the SelectedValuePath of the price-mode combo, so it is the value saved as
        /// priceMode.
        /// </summary>
        public int Id { get; set; }
        public string Name { get; set; } = "";
    }

    /// <summary>
    /// 批发客户类别
    /// </summary>
    public class WholesaleCategoryItem
    {
        /// <summary>
        /// The filter treats 0 as "all categories", so only positive ids ever filter rows.
        /// </summary>
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Code { get; set; } = "";
    }
}
