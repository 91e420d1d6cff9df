using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Newtonsoft.Json.Linq;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 小程序后台编辑表单的一个字段（MpEditWindow 按它生成输入框）。
    /// Type 取值：text / number / select / textarea / checkbox / date。
    /// </summary>
    public class MpField
    {
        /// <summary>
        /// Empty by default. Callers are expected to set the JSON key the editor reads and writes.
        /// </summary>
        public string Key { get; set; } = "";
        public string Label { get; set; } = "";
        public string Type { get; set; } = "text";
        public string Help { get; set; }
        /// <summary>占满整行（长文本、图片地址等）。</summary>
        public bool Span { get; set; }
        /// <summary>下拉选项：Key = 提交值，Value = 显示文字。</summary>
        public List<KeyValuePair<string, string>> Options { get; set; } = new List<KeyValuePair<string, string>>();

        public static MpField Text(string key, string label, string help = null)
        {
            return new MpField { Key = key, Label = label, Type = "text", Help = help };
        }

        public static MpField Number(string key, string label, string help = null)
        {
            return new MpField { Key = key, Label = label, Type = "number", Help = help };
        }

        /// <summary>valueTextPairs 按「值, 文字, 值, 文字…」成对给出；不给则由调用方现查填入。</summary>
        public static MpField Select(string key, string label, string[] valueTextPairs = null)
        {
            var f = new MpField { Key = key, Label = label, Type = "select" };
            // Entries are read two at a time, and an odd trailing value is dropped. For example,
            // {"1","A","0"} gives one option, ("1","A"). Null leaves Options empty.
            if (valueTextPairs != null)
                for (var i = 0; i + 1 < valueTextPairs.Length; i += 2)
                    f.Options.Add(new KeyValuePair<string, string>(valueTextPairs[i], valueTextPairs[i + 1]));
            return f;
        }

        public static MpField Area(string key, string label)
        {
            return new MpField { Key = key, Label = label, Type = "textarea", Span = true };
        }

        public static MpField Check(string key, string label)
        {
            return new MpField { Key = key, Label = label, Type = "checkbox" };
        }

        public static MpField Date(string key, string label)
        {
            return new MpField { Key = key, Label = label, Type = "date" };
        }

        /// <summary>图片地址。</summary>
        public static MpField Pic()
        {
            // Fixed key "pictureUrl", so every module that uses it stores the picture under the
            // same name.
            return new MpField { Key = "pictureUrl", Label = "图片地址", Type = "text", Span = true };
        }

        /// <summary>排序号（小的在前）。</summary>
        public static MpField Sort()
        {
            return new MpField { Key = "sortOrder", Label = "排序", Type = "number", Help = "数字小的排在前面" };
        }
    }

    /// <summary>小程序内容模块的界面定义：标题、各标签页名称与编辑字段。</summary>
    public class MpMeta
    {
        /// <summary>提交给服务端的模块名（shop/ticket/jzbj/laundry/recycle/secondhand）。</summary>
        public string Module { get; set; } = "";
        public string Title { get; set; } = "";
        public string Subtitle { get; set; } = "";
        /// <summary>为空表示没有商家标签页。</summary>
        public string VendorLabel { get; set; }
        public string CatLabel { get; set; } = "";
        public string ItemLabel { get; set; } = "";
        public string StatusLabel { get; set; } = "";
        public bool HasItems { get; set; }
        /// <summary>状态是"审核"而不是"上下架"（StatusLabel 为「审核」的模块，如二手集市）。</summary>
        public bool IsAudit => StatusLabel == "审核";
        public List<MpField> VendorFields { get; set; } = new List<MpField>();
        public List<MpField> CatFields { get; set; } = new List<MpField>();
        public List<MpField> ItemFields { get; set; } = new List<MpField>();
    }

    /// <summary>
    /// 表格行：包一层 JObject，列按 "[字段名]" 绑定到索引器；IsSelected 供勾选列双向绑定。
    /// </summary>
    public class MpRow : INotifyPropertyChanged
    {
        private bool _isSelected;

        public MpRow(JObject data)
        {
            // A null row becomes an empty object, so the indexer and the decorators never see
            // null.
            Data = data ?? new JObject();
        }

        public JObject Data { get; }

        /// <summary>勾选状态变化时回调（行, 新状态）。</summary>
        public Action<MpRow, bool> SelectionChanged { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Returning on an unchanged value keeps the two-way checkbox binding from raising
                // PropertyChanged and the callback a second time when it writes the same value
                // back.
                if (_isSelected == value) return;
                _isSelected = value;
                // Bound controls are notified before the callback runs. A change made in code also
                // reaches the callback.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
                SelectionChanged?.Invoke(this, value);
            }
        }

        /// <summary>按字段名取显示文字（列绑定与导出都走这里）。</summary>
        public string this[string key] => MpAdminUtil.Text(Data, key);

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>小程序后台 JSON 取值：字段缺失、为 null 或格式不对时给 0 / 空串，不抛异常。</summary>
    public static class MpAdminUtil
    {
        /// <summary>
        /// A missing key, null, or a type not listed below gives 0.
        /// </summary>
        public static int Int(JObject o, string key)
        {
            var t = o?[key];
            if (t == null) return 0;
            switch (t.Type)
            {
                case JTokenType.Integer:
                    var l = t.Value<long>();
                    // Out-of-range values give 0 rather than being clamped. For example,
                    // 3000000000 gives 0.
                    return l > int.MaxValue || l < int.MinValue ? 0 : (int)l;
                case JTokenType.Float:
                    // Float tokens go through Dec, and the cast truncates toward zero. For
                    // example, 2.9 gives 2 and -2.9 gives -2.
                    return (int)Dec(o, key);
                case JTokenType.Boolean:
                    return t.Value<bool>() ? 1 : 0;
                case JTokenType.String:
                    var s = (t.Value<string>() ?? "").Trim();
                    // Plain integer text only. NumberStyles.Integer allows a sign and surrounding
                    // spaces.
                    if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) return i;
                    // "3.0" 之类带小数的数字串按整数部分取
                    if (decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var d)
                        && d <= int.MaxValue && d >= int.MinValue) return (int)d;
                    return 0;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Always returns a string, never null, so bound cells and derived texts can be
        /// concatenated directly.
        /// </summary>
        public static string Text(JObject o, string key)
        {
            var t = o?[key];
            if (t == null) return "";
            switch (t.Type)
            {
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return "";
                case JTokenType.String:
                    return t.Value<string>() ?? "";
                case JTokenType.Date:
                    // Json.NET turns ISO date strings into Date tokens while parsing, so these
                    // arrive here. The fixed pattern is 19 characters long, which DecorateItem
                    // cuts down to minutes.
                    return t.Value<DateTime>().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                case JTokenType.Boolean:
                    return t.Value<bool>() ? "true" : "false";
                case JTokenType.Integer:
                case JTokenType.Float:
                    // The invariant culture keeps the dot decimal on any system. For example, 12.5
                    // gives "12.5".
                    return Convert.ToString(((JValue)t).Value, CultureInfo.InvariantCulture);
                case JTokenType.Object:
                case JTokenType.Array:
                    // Nested values come out as compact single-line JSON, so they fit in one grid
                    // cell.
                    return t.ToString(Newtonsoft.Json.Formatting.None);
                default:
                    return t.ToString();
            }
        }

        /// <summary>
        /// Anything that cannot be read as a number gives 0m.
        /// </summary>
        public static decimal Dec(JObject o, string key)
        {
            var t = o?[key];
            if (t == null) return 0m;
            try
            {
                switch (t.Type)
                {
                    case JTokenType.Integer:
                    case JTokenType.Float:
                        // A float beyond the decimal range, such as 1e30, throws OverflowException
                        // and falls to 0 below.
                        return t.Value<decimal>();
                    case JTokenType.String:
                        // NumberStyles.Number allows a decimal point and thousands separators, but
                        // no exponent. For example, "1,234.5" gives 1234.5 and "1e3" gives 0.
                        return decimal.TryParse((t.Value<string>() ?? "").Trim(), NumberStyles.Number,
                            CultureInfo.InvariantCulture, out var d) ? d : 0m;
                    case JTokenType.Boolean:
                        return t.Value<bool>() ? 1m : 0m;
                    default:
                        return 0m;
                }
            }
            catch (OverflowException)
            {
                return 0m;
            }
        }
    }

    /// <summary>小程序后台表格列（代码建列，绑定到 MpRow 的索引器）。</summary>
    public static class MpColumnFactory
    {
        public static DataGridColumn Text(string bindingKey, string header, int width)
        {
            return new DataGridTextColumn
            {
                Header = header,
                Width = new DataGridLength(width),
                IsReadOnly = true,
                Binding = new Binding("[" + bindingKey + "]") { Mode = BindingMode.OneWay }
            };
        }

        /// <summary>每行一个按钮；按钮的 DataContext 就是该行的 MpRow。</summary>
        public static DataGridColumn ActionButton(string header, int width, string text, RoutedEventHandler onClick)
        {
            // A factory is used so each row gets its own Button instance. The handler is attached
            // through the factory, so every generated button shares it.
            var btn = new FrameworkElementFactory(typeof(Button));
            btn.SetValue(ContentControl.ContentProperty, text);
            btn.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 1, 2, 1));
            btn.SetValue(Control.PaddingProperty, new Thickness(6, 0, 6, 0));
            btn.SetValue(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand);
            // A null handler leaves the buttons visible but with no action.
            if (onClick != null) btn.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, onClick);
            return new DataGridTemplateColumn
            {
                Header = header,
                Width = new DataGridLength(width),
                CellTemplate = new DataTemplate { VisualTree = btn }
            };
        }

        /// <summary>
        /// 勾选列：表头是「全选本页」复选框（点了回调 onToggleAll），每行复选框双向绑定 MpRow.IsSelected。
        /// 这一列不随列设置隐藏/排序。
        /// </summary>
        public static DataGridColumn CheckAll(string header, int width, Action<bool> onToggleAll)
        {
            var cell = new FrameworkElementFactory(typeof(CheckBox));
            cell.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            cell.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            // Two-way, updated on every change, so IsSelected and its SelectionChanged callback
            // follow each click at once, not on focus loss.
            cell.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
                new Binding(nameof(MpRow.IsSelected)) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });

            var headerBox = new CheckBox
            {
                ToolTip = string.IsNullOrEmpty(header) ? "全选本页" : header + "（全选本页）",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // 用户点击只在选中/不选中之间切换；半选（null）只由 SetHeaderCheckState 设置
            headerBox.Click += (s, e) =>
            {
                // Click is raised after the box has toggled, so IsChecked already holds the new
                // state passed to the callback.
                var on = headerBox.IsChecked == true;
                onToggleAll?.Invoke(on);
            };

            var col = new DataGridTemplateColumn
            {
                Header = headerBox,
                Width = new DataGridLength(width),
                CanUserSort = false,
                CanUserResize = false,
                CellTemplate = new DataTemplate { VisualTree = cell }
            };
            Services.ListColumnSettings.MarkIgnoreLayout(col);
            return col;
        }

        /// <summary>设置勾选列表头复选框：true 全选、false 全不选、null 部分选中。</summary>
        public static void SetHeaderCheckState(DataGridColumn col, bool? state)
        {
            // 代码可直接设 null 显示半选；用户点击仍只在选中/不选中之间切换
            if (col?.Header is CheckBox box) box.IsChecked = state;
        }
    }
}
