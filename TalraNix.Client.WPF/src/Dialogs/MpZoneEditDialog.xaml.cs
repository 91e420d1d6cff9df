/*
 * Builds an edit form from a list of Field descriptors, stacking a label, an input control and
 * optional help text for each field into FieldsHost. A "select" field with at least one option
 * gets a ComboBox whose items carry their real value in Tag. Every other field, including a select
 * with no options, gets a TextBox. The field/control pairs are kept in order so that OK can read
 * every control back into Values, keyed by field Key and trimmed. Cancel leaves Values empty.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TalraNix.Client.WPF.Dialogs
{
    /// <summary>装修页「按组件类型动态生成」的编辑弹窗（推销模块管理页用）。</summary>
    public partial class MpZoneEditDialog : Window
    {
        /// <summary>edit 配置的单个字段：{key,label,type,options,help}。type=text / select。</summary>
        public sealed class Field
        {
            /// <summary>
            /// Key is used both to look up the initial value and as the key in Values, so two
            /// fields with keys differing only in case overwrite each other.
            /// </summary>
            public string Key = "", Label = "", Type = "text", Help = "";
            public string[] Options;      // select 时的下拉项「显示文案」
            /// <summary>
            /// May be null or shorter than Options; any missing entry falls back to that option's
            /// display text.
            /// </summary>
            public string[] OptionValues; // 与 Options 一一对应的实际取值
        }

        /// <summary>
        /// Compares keys case-insensitively and is filled only when OK is clicked.
        /// </summary>
        public Dictionary<string, string> Values { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keeps the read-back order identical to the order in which the form was built.
        /// </summary>
        private readonly List<KeyValuePair<Field, FrameworkElement>> _controls = new List<KeyValuePair<Field, FrameworkElement>>();

        public MpZoneEditDialog(string title, string tip, IList<Field> fields, IDictionary<string, string> initial)
        {
            InitializeComponent();
            Title = title ?? "编辑";
            if (!string.IsNullOrWhiteSpace(tip)) { LblTip.Text = tip; LblTip.Visibility = Visibility.Visible; }
            // Stays null when there is no Application or the resource is missing or not a Brush.
            var helpBrush = Application.Current != null ? Application.Current.TryFindResource("TextSecondary") as Brush : null;
            foreach (var f in fields ?? new List<Field>())
            {
                FieldsHost.Children.Add(new TextBlock { Text = f.Label, FontSize = 12, Margin = new Thickness(0, 0, 0, 4), Foreground = helpBrush });
                // TryGetValue sets cur to null when the key is missing, so the next line restores
                // "".
                string cur = ""; initial?.TryGetValue(f.Key, out cur);
                cur = cur ?? "";
                FrameworkElement ctrl;
                if (string.Equals(f.Type, "select", StringComparison.OrdinalIgnoreCase) && f.Options != null && f.Options.Length > 0)
                {
                    var cb = new ComboBox { FontSize = 13, Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 0, 0, 10) };
                    int selIdx = 0;
                    for (int i = 0; i < f.Options.Length; i++)
                    {
                        var val = (f.OptionValues != null && i < f.OptionValues.Length) ? f.OptionValues[i] : f.Options[i];
                        cb.Items.Add(new ComboBoxItem { Content = f.Options[i], Tag = val });
                        // Matching ignores case. When nothing matches, index 0 is selected, and
                        // when several values match, the last one wins. Example: Options
                        // {"A","B"}, OptionValues {"x"}, cur "b": the item values become "x" and
                        // "B", so index 1 is selected.
                        if (string.Equals(val, cur, StringComparison.OrdinalIgnoreCase)) selIdx = i;
                    }
                    cb.SelectedIndex = selIdx;
                    ctrl = cb;
                }
                else
                {
                    ctrl = new TextBox { Text = cur, FontSize = 13, Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 0, 0, 10) };
                }
                FieldsHost.Children.Add(ctrl);
                _controls.Add(new KeyValuePair<Field, FrameworkElement>(f, ctrl));
                if (!string.IsNullOrWhiteSpace(f.Help))
                    FieldsHost.Children.Add(new TextBlock { Text = f.Help, FontSize = 11, Margin = new Thickness(0, -6, 0, 10), Foreground = helpBrush, TextWrapping = TextWrapping.Wrap });
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            Values.Clear();
            foreach (var kv in _controls)
            {
                var f = kv.Key;
                var ctrl = kv.Value;
                string val;
                if (ctrl is ComboBox cb)
                {
                    var item = cb.SelectedItem as ComboBoxItem;
                    // Tag is always set when an item is built, so the Content fallback is only a
                    // guard.
                    val = item == null ? "" : Convert.ToString(item.Tag ?? item.Content ?? "");
                }
                else val = (ctrl as TextBox)?.Text ?? "";
                // Text and select values alike are stored trimmed.
                Values[f.Key] = val.Trim();
            }
            DialogResult = true; Close();
        }
    }
}
