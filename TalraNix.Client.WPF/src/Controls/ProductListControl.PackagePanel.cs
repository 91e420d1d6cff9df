/*
 * Builds the multi-package tab of the product editor as a DockPanel: a toolbar with an add button
 * and a hint on top, and a hand-built DataGrid below. All state for one panel sits in a
 * PackageEditorContext: the grid, the observable package rows, a unit-name list shared by new
 * rows, and the product id. Buttons inside rows bubble their Click to a single handler on the
 * context, which tells them apart by Tag. The panel returns the context's save routine in its Tag,
 * so the caller can run it once the product has an id. The file also holds the grid column
 * factories and the list check-box handler.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace TalraNix.Client.WPF.Controls
{
    public partial class ProductListControl : UserControl
    {
        /// <summary>
        /// 商品编辑页的"多包装"页签：包装行表格 + 添加按钮。
        /// 返回面板的 Tag 是保存例程 Func&lt;int, Task&gt;（参数为商品 Id，新增商品保存后才有）。
        /// </summary>
        private FrameworkElement CreatePackagePanel(ProductItem existing, Window owner)
        {
            // Each call creates a new context, so every panel has its own grid, rows and unit
            // list.
            var ctx = new PackageEditorContext(this, existing, owner);

            var root = new DockPanel { Margin = new Thickness(16, 12, 16, 12) };

            var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            var btnAdd = new Button { Content = "+ 添加包装", Padding = new Thickness(12, 4, 12, 4) };
            bar.Children.Add(btnAdd);
            var tip = new TextBlock
            {
                Text = "单位必填，条码可留空；价格按当前价格门店保存",
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12
            };
            tip.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
            bar.Children.Add(tip);
            DockPanel.SetDock(bar, Dock.Top);
            root.Children.Add(bar);

            // The grid belongs to the context, so the context's handlers and loaders work on the
            // same instance that is shown here.
            var grid = ctx.pkgGrid;
            grid.AutoGenerateColumns = false;
            grid.CanUserAddRows = false;
            grid.CanUserDeleteRows = false;
            grid.HeadersVisibility = DataGridHeadersVisibility.Column;
            grid.MinHeight = 200;
            // Columns are declared by hand because auto-generation is off. Most text columns bind
            // to *Text string properties on PackageItemExtended.
            grid.ItemsSource = ctx.packageList;

            // 单位：可选已有单位，也可直接键入
            var unitCombo = new FrameworkElementFactory(typeof(ComboBox));
            // An editable combo lets the user type a unit that is not in UnitList. The TwoWay
            // binding with the PropertyChanged trigger writes Unit on every keystroke.
            unitCombo.SetValue(ComboBox.IsEditableProperty, true);
            // Each row supplies its own UnitList. Rows added with the button all point at
            // ctx.sharedUnitList.
            unitCombo.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("UnitList"));
            unitCombo.SetBinding(ComboBox.TextProperty, new Binding("Unit") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            grid.Columns.Add(new DataGridTemplateColumn { Header = "单位", Width = 90, CellTemplate = new DataTemplate { VisualTree = unitCombo } });

            grid.Columns.Add(TextCol("包装条码", "Barcode", 130));
            grid.Columns.Add(TextCol("换算率", "ConversionRateText", 70));
            grid.Columns.Add(TextCol("包装售价", "PriceText", 80));
            grid.Columns.Add(TextCol("成本价", "CostPriceText", 80));
            grid.Columns.Add(TextCol("会员价1", "MemberPrice1Text", 75));
            grid.Columns.Add(TextCol("会员价2", "MemberPrice2Text", 75));
            grid.Columns.Add(TextCol("会员价3", "MemberPrice3Text", 75));
            grid.Columns.Add(TextCol("批发价", "WholesalePriceText", 75));
            grid.Columns.Add(TextCol("配送价", "DeliveryPriceText", 75));
            grid.Columns.Add(TextCol("会员价4", "MemberPrice4Text", 75));
            grid.Columns.Add(TextCol("会员价5", "MemberPrice5Text", 75));
            grid.Columns.Add(ButtonCol("更多条码", "more", "编辑…", "MoreBarcodes", 80));
            grid.Columns.Add(ButtonCol("操作", "delete", "删除", null, 60));

            // 行内按钮（Tag = more / delete）的点击冒泡到表格，由上下文统一处理
            grid.AddHandler(Button.ClickEvent, new RoutedEventHandler(ctx.OnPackageGridButtonClick));
            // The grid is the last child and DockPanel fills with its last child by default, so
            // the grid takes up the space below the toolbar.
            root.Children.Add(grid);

            btnAdd.Click += (s, e) =>
            {
                // Commits any cell being edited before the collection changes, so a half-typed
                // value is written to its row first.
                grid.CommitEdit(DataGridEditingUnit.Row, true);
                // For a product that is not yet saved, ctx.productId is 0 at this point.
                ctx.packageList.Add(new PackageItemExtended { ProductId = ctx.productId, UnitList = ctx.sharedUnitList });
            };

            // Loading only happens for an existing product. It runs fire-and-forget, so the panel
            // is returned before the rows arrive.
            if (existing != null)
                _ = ctx.LoadPackagesAsync();

            // The caller reads Tag as Func<int, Task> and passes the product id, which is only
            // known after a new product is saved.
            root.Tag = (Func<int, Task>)ctx.SavePackagesAsync;
            return root;
        }

        /// <summary>列表"✓"列勾选：与全选/取消全选一样刷新行色和批量操作栏（已选数、批量操作按钮）。</summary>
        private void RowSelectCheck_Click(object sender, RoutedEventArgs e)
        {
            RefreshBatchRowColors();
            UpdateBatchToolbar();
        }

        /// <summary>
        /// Text columns write back on LostFocus. A typed value reaches the row only once the cell
        /// is left or the edit is committed.
        /// </summary>
        private static DataGridTextColumn TextCol(string header, string path, double width)
        {
            return new DataGridTextColumn
            {
                Header = header,
                Width = width,
                Binding = new Binding(path) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus }
            };
        }

        /// <summary>
        /// Tag is what the grid-level click handler uses to tell the buttons apart. A null
        /// toolTipPath, as used for the delete column, leaves the button without a tooltip.
        /// </summary>
        private static DataGridTemplateColumn ButtonCol(string header, string tag, string content, string toolTipPath, double width)
        {
            var btn = new FrameworkElementFactory(typeof(Button));
            btn.SetValue(Button.TagProperty, tag);
            btn.SetValue(Button.PaddingProperty, new Thickness(6, 0, 6, 0));
            btn.SetValue(Button.ContentProperty, content);
            if (toolTipPath != null)
                btn.SetBinding(FrameworkElement.ToolTipProperty, new Binding(toolTipPath));
            return new DataGridTemplateColumn { Header = header, Width = width, CellTemplate = new DataTemplate { VisualTree = btn } };
        }

        private sealed partial class PackageEditorContext
        {
            internal readonly ProductListControl owner;
            internal readonly ProductItem product;
            internal readonly Window parentWin;
            internal readonly DataGrid pkgGrid = new DataGrid();
            internal readonly ObservableCollection<PackageItemExtended> packageList = new ObservableCollection<PackageItemExtended>();
            internal readonly ObservableCollection<string> sharedUnitList = new ObservableCollection<string>();
            /// <summary>
            /// Stays 0 when no product was passed in. It is not readonly, so it can be set after
            /// the product is saved.
            /// </summary>
            internal int productId;

            internal PackageEditorContext(ProductListControl owner, ProductItem product, Window parentWin)
            {
                this.owner = owner;
                this.product = product;
                this.parentWin = parentWin;
                // product may be null for a new product, in which case productId is 0.
                productId = product?.Id ?? 0;
                // Takes a one-time copy of the owner's unit names and skips blank ones. Units
                // added to the owner later do not appear here.
                foreach (var u in owner._units)
                    if (!string.IsNullOrWhiteSpace(u.Name)) sharedUnitList.Add(u.Name);
            }
        }
    }
}
