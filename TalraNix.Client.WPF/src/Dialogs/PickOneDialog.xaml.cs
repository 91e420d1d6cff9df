/*
 * Single-choice dialog built from key/text pairs. The constructor fills the list and selects
 * either the preset key's position or the first item. OK or a double-click copies the chosen key
 * into SelectedKey and closes with DialogResult true. With no selection, or a blank key, it shows
 * a hint and keeps the dialog open.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace TalraNix.Client.WPF.Dialogs
{
    /// <summary>
    /// 极简单选列表弹窗（条码打印里的「选模板」「选标签形状」用）。
    /// </summary>
    public partial class PickOneDialog : Window
    {
        /// <summary>选中的那一项的 Key；没选中过为 null。</summary>
        public string SelectedKey { get; private set; }

        public PickOneDialog(string title, string prompt,
                             IEnumerable<KeyValuePair<string, string>> options,
                             string preselectKey = null)
        {
            InitializeComponent();
            if (!string.IsNullOrEmpty(title)) Title = title;
            if (!string.IsNullOrEmpty(prompt)) TxtPrompt.Text = prompt;

            // Starting at 0 means a missing or unmatched preset key selects the first option. If
            // several options share the key, the last match wins.
            int preselectIndex = 0;
            int index = 0;
            if (options != null)
            {
                foreach (var kv in options)
                {
                    // The whole pair is stored as the item. BtnOk_Click later pattern-matches it
                    // back to a KeyValuePair to read the key.
                    LstOptions.Items.Add(kv);
                    if (!string.IsNullOrEmpty(preselectKey) && kv.Key == preselectKey)
                        preselectIndex = index;
                    index++;
                }
            }
            // With null or empty options nothing is selected, so OK only shows the hint.
            if (LstOptions.Items.Count > 0)
            {
                LstOptions.SelectedIndex = preselectIndex;
                LstOptions.ScrollIntoView(LstOptions.SelectedItem);
            }
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            if (LstOptions.SelectedItem is KeyValuePair<string, string> kv
                && !string.IsNullOrEmpty(kv.Key))
            {
                SelectedKey = kv.Key;
                // Setting DialogResult on a window opened with ShowDialog also closes it.
                DialogResult = true;
                return;
            }
            MessageBox.Show(this, "请先在列表里选一项。", "提示",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        // 双击也算选中并确认
        private void LstOptions_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Reuses the OK path, so double-clicking a row with a blank key shows the same hint.
            if (LstOptions.SelectedItem != null) BtnOk_Click(sender, e);
        }
    }
}
