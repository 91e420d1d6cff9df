/*
 * Makes a WPF Popup open below its target, or flip above it when too little room is left below.
 * EnableFlip switches the popup to custom placement and installs a callback that WPF runs each
 * time it positions the popup. The callback asks ShouldPlaceAbove, which uses FindAncestor to find
 * the nearest enclosing ScrollViewer, or the window if there is none. It then measures, in screen
 * coordinates, the space from the target's bottom edge to that element's bottom edge. Any error in
 * that check falls back to opening below.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 给 Popup 挂上自动上下翻转：弹层默认长在目标下方，
    /// 目标下方到可视区底边的空间放不下时翻到上方。
    /// </summary>
    internal static class PopupFlip
    {
        /// <summary>候选弹层大约这么高。</summary>
        private const double CandidateLayerHeight = 200;

        public static void EnableFlip(Popup popup)
        {
            popup.Placement = PlacementMode.Custom;
            // The callback returns a single placement, with offsets relative to the target's
            // top-left corner. For a 30-high target and a 180-high popup, it yields y = -180
            // (popup bottom on the target's top) or y = 30 (popup top on the target's bottom).
            popup.CustomPopupPlacementCallback = (popupSize, targetSize, offset) =>
            {
                var above = ShouldPlaceAbove(popup, targetSize);
                return above
                    ? new[] { new CustomPopupPlacement(new Point(0, -popupSize.Height), PopupPrimaryAxis.Horizontal) }
                    : new[] { new CustomPopupPlacement(new Point(0, targetSize.Height), PopupPrimaryAxis.Horizontal) };
            };
        }

        /// <summary>
        /// true → 目标下方到可视区底边的空间不足 CandidateLayerHeight → 弹层翻到上方。
        /// </summary>
        private static bool ShouldPlaceAbove(Popup popup, Size targetSize)
        {
            try
            {
                if (popup.PlacementTarget is not FrameworkElement target || !target.IsVisible)
                {
                    return false;
                }

                var targetBottom = target.PointToScreen(new Point(0, targetSize.Height)).Y;

                double bottomBound = 0;
                var sv = FindAncestor<ScrollViewer>(target);
                // An ActualHeight of 0 means the viewer has no laid-out height, so it is treated
                // as absent and the window bottom is used instead.
                if (sv != null && sv.ActualHeight > 0)
                {
                    // 滚动视口的可视底边
                    bottomBound = sv.PointToScreen(new Point(0, sv.ActualHeight)).Y;
                }
                else
                {
                    // 无滚动视口：整个窗口就是内容区
                    var window = Window.GetWindow(target);
                    if (window == null)
                    {
                        return false;
                    }

                    bottomBound = window.PointToScreen(new Point(0, window.ActualHeight)).Y;
                }

                // Both values come from PointToScreen, so they share screen space. For example, a
                // bound of 900 and a target bottom of 750 leave 150, which is under 200, so the
                // popup goes above.
                return bottomBound - targetBottom < CandidateLayerHeight;
            }
            catch
            {
                // PointToScreen throws when the element is not connected to a presentation source;
                // this and any other error keep the default below placement.
                return false;
            }
        }

        /// <summary>沿可视树向上找第一个 T；可视树断了就顺着逻辑树接着找。</summary>
        private static T? FindAncestor<T>(DependencyObject node) where T : DependencyObject
        {
            DependencyObject? current = node;
            while (current != null)
            {
                if (current is T match)
                {
                    return match;
                }

                // Visual and Visual3D nodes climb the visual tree; other nodes, such as content
                // elements, climb the logical tree.
                var parent = current is Visual or Visual3D
                    ? VisualTreeHelper.GetParent(current)
                    : LogicalTreeHelper.GetParent(current);

                if (parent == null && current is FrameworkElement fe)
                {
                    // When the tree parent is null, FrameworkElement.Parent lets the walk
                    // continue, for example from a popup's content root up to the popup that owns
                    // it.
                    parent = fe.Parent;
                }

                current = parent;
            }

            return null;
        }
    }
}
