using System.Windows;
using TalraNix.Client.WPF.Controls;

namespace TalraNix.Client.WPF.Views
{
    /// <summary>
    /// 标签页信息类 - 用于管理多标签页的状态和内容
    /// </summary>
    public class TabInfo
    {
        /// <summary>
        /// 标签页唯一标识键
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        /// 标签页显示的标题文本
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// 标签页的内容（View 实例）
        /// </summary>
        public FrameworkElement Content { get; set; }

        /// <summary>
        /// 标签页按钮引用（UI 元素）
        /// </summary>
        public System.Windows.Controls.Border TabButton { get; set; }

        /// <summary>
        /// 是否被锁定
        /// </summary>
        public bool IsPinned { get; set; }

        /// <summary>
        /// 父节点键
        /// </summary>
        public string ParentNav { get; set; }

        /// <summary>
        /// 记录是从哪个标签页打开的
        /// </summary>
        public string OpenedFromKey { get; set; }

        /// <summary>
        /// 标签页级未保存更改跟踪器
        /// </summary>
        public UnsavedChangesTracker UnsavedGuard { get; set; }
    }
}
