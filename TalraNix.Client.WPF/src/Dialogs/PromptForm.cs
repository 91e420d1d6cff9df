/*
 * Builds a modal form in code for several short text inputs. It holds an optional tip, then one
 * label and one prefilled TextBox per Field, in a 360-wide StackPanel handed to ModalDialog with
 * Cancel and OK buttons. The OK action copies every box's text, in field order, into an array
 * captured by the closure. Show blocks in ShowDialog and returns that array, or null if the window
 * closed any other way.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TalraNix.Client.WPF.Dialogs
{
    /// <summary>
    /// 轻量的多输入框弹窗：
    /// 需要同时收好几个短文本（例如 门店编码 + 门店名称）时用，点「确定 / 取消」收窗。
    ///
    /// 用法：
    ///   string[] v = PromptForm.Show(owner, "标题", "提示文案",
    ///       new[] { new PromptForm.Field("编码", ""), new PromptForm.Field("名称", "") });
    ///   if (v == null) return;          // 取消
    ///   string code = v[0], name = v[1];
    /// </summary>
    public static class PromptForm
    {
        public sealed class Field
        {
            public string Label { get; }
            public string Value { get; }
            /// <summary>
            /// Null label or value become empty strings, so neither the TextBlock nor the TextBox
            /// ever receives null.
            /// </summary>
            public Field(string label, string value) { Label = label ?? ""; Value = value ?? ""; }
        }

        /// <summary>返回输入值数组（顺序与入参一致）；用户取消返回 null。</summary>
        public static string[] Show(Window owner, string title, string tip, params Field[] fields)
        {
            // 内容面板：说明文字 + 标签 + 输入框
            var panel = new StackPanel { Width = 360 };
            if (!string.IsNullOrEmpty(tip))
            {
                panel.Children.Add(new TextBlock
                {
                    Text = tip,
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 13,
                    Margin = new Thickness(0, 0, 0, 12)
                });
            }

            var boxes = new List<TextBox>();
            // A null fields array gives a form with only the tip. OK then returns an empty array,
            // not null.
            foreach (var f in fields ?? new Field[0])
            {
                panel.Children.Add(new TextBlock
                {
                    Text = f.Label,
                    FontSize = 12,
                    Margin = new Thickness(0, 0, 0, 4),
                    Foreground = (Brush)Application.Current.TryFindResource("TextSecondary")
                });
                var tb = new TextBox
                {
                    Text = f.Value,
                    FontSize = 13,
                    Padding = new Thickness(6, 4, 6, 4),
                    Margin = new Thickness(0, 0, 0, 10)
                };
                panel.Children.Add(tb);
                // boxes is filled in the same order as fields, which is what makes result[i]
                // belong to fields[i].
                boxes.Add(tb);
            }

            string[] result = null;
            // Each tuple pairs a button caption with an action that receives the dialog. Both
            // buttons pass null for the Brush element.
            var dialog = new ModalDialog(title, panel, new[]
            {
                ("取消", (Action<ModalDialog>)(d => { d.DialogResult = false; d.Close(); }), (Brush)null),
                ("确定", (Action<ModalDialog>)(d => {
                    var vals = new string[boxes.Count];
                    for (int i = 0; i < boxes.Count; i++) vals[i] = boxes[i].Text ?? "";
                    // result is assigned only here. Closing by Cancel or any other means leaves
                    // Show returning null.
                    result = vals;
                    d.DialogResult = true;
                    d.Close();
                }), (Brush)null)
            });
            dialog.Owner = owner;
            // ShowDialog blocks until the window closes, so result is final by the time it is
            // returned.
            dialog.ShowDialog();
            return result;
        }
    }
}
