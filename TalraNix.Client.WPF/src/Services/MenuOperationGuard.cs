/*
 * Hides the buttons for operations the current account may not perform on a menu. Apply does
 * nothing unless MenuOperationPermission marks the menu as restricted. It then scans the visual
 * tree for Button controls right away and again on each timer tick, sharing one set of
 * already-judged buttons across scans. Each button is mapped to an operation by name prefix first,
 * then by its text or tooltip, and is collapsed when CanOp refuses that operation.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace TalraNix.Client.WPF.Services
{
    /// <summary>
    /// 没有菜单操作权限 → 直接收起来。
    ///
    /// 扫着菜单界面上的按钮，名字或文字里带「删除 / 审核 / 导出 / 编辑 / 新增」的，
    /// 看当前账号有没有这个权限：没有就从界面上拿掉。
    ///
    /// 几个窗口还在后台晚一点才建出自己的按钮，所以每 0.8 秒重新扫一遍。
    /// </summary>
    public static class MenuOperationGuard
    {
        // 控件名优先，名字能判出来就不看显示文字
        private static readonly (string prefix, string op)[] NameRules = new[]
        {
            ("BtnAudit", "audit"),
            ("BtnBatchAudit", "audit"),
            ("BtnDelete", "delete"),
            ("BtnRemove", "delete"),
            ("BtnExport", "export"),
            ("BtnEdit", "edit"),
            ("BtnModify", "edit"),
            ("BtnInsert", "add"),
            ("BtnAdd", "add"),
            ("BtnNew", "add"),
        };

        // 文字兜底，覆盖没起名字的按钮
        private static readonly (string word, string op)[] TextRules = new[]
        {
            ("删除", "delete"),
            ("移除", "delete"),
            ("审核", "audit"),
            ("导出", "export"),
            ("编辑", "edit"),
            ("修改", "edit"),
            ("新增", "add"),
            ("新建", "add"),
            ("添加", "add"),
        };

        /// <summary>给菜单界面挂上权限处理。在窗口构造函数最后（InitializeComponent 之后）调用一次就行</summary>
        public static void Apply(DependencyObject root, string menuKey)
        {
            if (root == null || string.IsNullOrEmpty(menuKey)) return;
            if (!MenuOperationPermission.IsRestricted(menuKey)) return; // 没收过这个菜单的权限，就不动

            var seen = new HashSet<Button>();
            Scan(root, menuKey, seen);

            // 界面是后台一点点造出来的，没建出来的按钮下一轮再处理
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
            // The DispatcherTimer ticks on the UI thread, so each scan can read and change
            // controls directly. Every Apply call creates its own timer, so calling it twice for
            // one root scans twice per tick.
            timer.Tick += (_, _) => Scan(root, menuKey, seen);
            timer.Start();

            // 菜单一离开，计时器就停掉，别让已经关了的界面还在一个劲地扫
            if (root is FrameworkElement fe)
            {
                // Unloaded only pauses the timer. Loaded restarts it, so a view that is removed
                // and put back resumes scanning.
                fe.Unloaded += (_, _) => timer.Stop();
                fe.Loaded += (_, _) => timer.Start();
            }
        }

        private static void Scan(DependencyObject root, string menuKey, HashSet<Button> seen)
        {
            foreach (var btn in FindButtons(root))
            {
                // Every button is judged only once, including buttons with no matching operation.
                // Later changes to that button's name, text or permission are not picked up.
                if (!seen.Add(btn)) continue; // 已经处理过的不再碰

                var op = OpOf(btn);
                if (op == null) continue;          // 不是按钮级权限的按钮，碰都不碰
                if (MenuOperationPermission.CanOp(menuKey, op)) continue; // 有权限，照常用

                // The guard only hides buttons. A permitted button is never touched, so visibility
                // set elsewhere stays as it is.
                btn.Visibility = Visibility.Collapsed;
            }
        }

        private static string OpOf(Button button)
        {
            // A name rule settles the operation even when the text suggests another, so
            // BtnEditDelete counts as edit.
            var byName = OpOfName(button.Name);
            if (byName != null) return byName;

            // Only string Content is read. A button whose content is an image or a panel falls
            // back to a string ToolTip, and without one the button is left alone.
            var text = button.Content as string;
            if (string.IsNullOrEmpty(text) && button.ToolTip != null) text = button.ToolTip as string;
            if (string.IsNullOrEmpty(text)) return null;

            // The first matching word in list order wins, so the text "删除并新增" counts as delete.
            foreach (var (word, op) in TextRules)
                if (text.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)
                    return op;
            return null;
        }

        private static string OpOfName(string controlName)
        {
            if (string.IsNullOrEmpty(controlName)) return null;
            // Matches a prefix, ignoring case. BtnBatchAudit needs its own entry because it does
            // not start with BtnAudit.
            foreach (var (prefix, op) in NameRules)
                if (controlName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return op;
            return null;
        }

        private static List<Button> FindButtons(DependencyObject root)
        {
            var list = new List<Button>();
            Collect(root, list);
            return list;
        }

        private static void Collect(DependencyObject node, List<Button> list)
        {
            if (node == null) return;
            // Recurses depth-first into every child, including a Button's own template, and
            // collects only Button instances. Controls not yet in the visual tree are missed until
            // a later scan finds them.
            if (node is Button b) list.Add(b);
            var n = VisualTreeHelper.GetChildrenCount(node);
            for (int i = 0; i < n; i++)
                Collect(VisualTreeHelper.GetChild(node, i), list);
        }
    }
}
