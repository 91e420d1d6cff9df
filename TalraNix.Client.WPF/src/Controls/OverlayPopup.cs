/*
 * Shows a child element as a dropdown-style overlay next to an anchor element, placing it in the
 * anchor's adorner layer and falling back to a standard Popup when no adorner layer exists.
 * Setting IsOpen drives Open and Close, which add or remove the adorner, hook window, application,
 * focus and mouse events that close the overlay, and start a 150 ms timer that repositions it when
 * the anchor moves or resizes. Placement picks above or below the anchor from the space left in
 * the window or in the nearest visible ScrollViewer, and shifts left to stay inside the window's
 * right edge. The chosen direction is cached per anchor position and window size so it stays
 * stable while the child's size changes. OverlayAdorner hosts the child as its single visual and
 * arranges it at the offset computed by the popup.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
namespace TalraNix.Client.WPF.Controls
{
    [System.Windows.Markup.ContentProperty("Child")]
    public class OverlayPopup : FrameworkElement
    {
        public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register("IsOpen", typeof(bool), typeof(OverlayPopup), new FrameworkPropertyMetadata(false, OnIsOpenChanged));
        /// <summary>
        /// Setting true when the value is already true fires no property-changed callback, so the
        /// setter calls Open itself to re-place an overlay that is already showing.
        /// </summary>
        public bool IsOpen { get { return (bool)GetValue(IsOpenProperty); } set { bool was = IsOpen; SetValue(IsOpenProperty, value); if (value && was) Open(); } }
        public static readonly DependencyProperty PlacementTargetProperty = DependencyProperty.Register("PlacementTarget", typeof(UIElement), typeof(OverlayPopup), new FrameworkPropertyMetadata(null));
        public UIElement PlacementTarget { get { return (UIElement)GetValue(PlacementTargetProperty); } set { SetValue(PlacementTargetProperty, value); } }
        public static readonly DependencyProperty PlacementProperty = DependencyProperty.Register("Placement", typeof(PlacementMode), typeof(OverlayPopup), new FrameworkPropertyMetadata(PlacementMode.Bottom));
        public PlacementMode Placement { get { return (PlacementMode)GetValue(PlacementProperty); } set { SetValue(PlacementProperty, value); } }
        public static readonly DependencyProperty StaysOpenProperty = DependencyProperty.Register("StaysOpen", typeof(bool), typeof(OverlayPopup), new FrameworkPropertyMetadata(true));
        public bool StaysOpen { get { return (bool)GetValue(StaysOpenProperty); } set { SetValue(StaysOpenProperty, value); } }
        public event EventHandler Opened;
        public event EventHandler Closed;
        private UIElement _child;
        /// <summary>
        /// Swapping the child closes the overlay, drops the adorner (which holds the old child as a
        /// visual), moves logical ownership to the new child and reopens it if it was open, so the
        /// new child appears in the same state.
        /// </summary>
        public UIElement Child
        {
            get { return _child; }
            set
            {
                if (ReferenceEquals(_child, value)) return;
                bool wasOpen = IsOpen;
                if (wasOpen) Close();
                ReleaseAdorner();
                if (_child != null) RemoveLogicalChild(_child);
                _child = value;
                if (_child != null) AddLogicalChild(_child);
                if (wasOpen) Open();
            }
        }
        /// <summary>
        /// Reports whether the pointer is over the child, because this element itself measures to
        /// zero size and sits outside the overlay.
        /// </summary>
        public bool IsMouseOver { get { return _child != null && _child.IsMouseOver; } }
        /// <summary>
        /// Last anchor size and child height seen by UpdatePlacement; TrackAnchor compares against
        /// them to decide whether to re-place.
        /// </summary>
        private double _lastHeight = -1, _lastWidth = -1, _lastChildHeight = -1;
        /// <summary>
        /// Inputs behind the cached above/below decision; NaN and -1 mean no decision yet, and
        /// Close resets them.
        /// </summary>
        private Point _dirPos = new Point(double.NaN, double.NaN);
        private double _dirAnchorHeight = -1;
        private Size _dirWin = new Size(0, 0);
        public OverlayPopup()
        {
            // Re-raises a LostFocus from the child as a LostFocus of this element, so listeners on
            // the popup see focus leaving the overlay content.
            _childLostFocus = (s, e) => { RaiseEvent(new RoutedEventArgs(UIElement.LostFocusEvent, this)); };
            // Closing on unload removes window and application handlers and stops the timer, and
            // releasing the adorner frees the child's visual parent.
            Unloaded += (s, e) => { if (IsOpen) IsOpen = false; ReleaseAdorner(); };
        }
        /// <summary>
        /// Opens the overlay, or re-places it when it is already open.
        /// </summary>
        public void Refresh()
        {
            if (_child == null) return;
            if (!IsOpen) IsOpen = true;
            else Open();
        }
        /// <summary>
        /// Takes no layout space in its host; the visible content lives in the adorner layer or the
        /// fallback popup.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize) { return new Size(0, 0); }
        protected override Size ArrangeOverride(Size finalSize) { return finalSize; }
        private static void OnIsOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var overlay = (OverlayPopup)d;
            if ((bool)e.NewValue) overlay.Open(); else overlay.Close();
        }
        private void Open()
        {
            if (_child == null) return;
            // With no placement target the overlay is anchored to this zero-size element.
            var anchor = PlacementTarget ?? (UIElement)this;
            if (!anchor.IsVisible) return;
            try
            {
                ReclaimFromFallback();
                var layer = AdornerLayer.GetAdornerLayer(anchor);
                // Same layer and same anchor as before: the existing adorner is re-added and
                // re-placed without creating a new one, and Opened is not raised again on this
                // path.
                if (layer != null && _adorner != null && _layer != null && ReferenceEquals(_layer, layer) && ReferenceEquals(_anchor, anchor))
                {
                    AddToLayer();
                    HookWindow();
                    UpdatePlacement();
                    // The immediate placement uses current sizes; the deferred one repeats it
                    // after layout so new actual sizes are picked up.
                    DeferPlacement();
                    return;
                }
                EnsureAdorner(anchor);
                // No adorner layer above the anchor, so the child is shown in a Popup instead.
                if (_adorner == null || _layer == null) { OpenFallback(anchor); return; }
                AddToLayer();
                HookWindow();
                UpdatePlacement();
                DeferPlacement();
                var h = Opened; if (h != null) h(this, EventArgs.Empty);
            }
            catch { }
        }
        private void ReclaimFromFallback()
        {
            // Clearing the flag before closing the fallback makes its Closed handler skip setting
            // IsOpen to false while the child moves back to the adorner path.
            if (!_inFallback) return;
            _inFallback = false;
            if (_fallback != null && _fallback.IsOpen) _fallback.IsOpen = false;
            if (_fallback != null && ReferenceEquals(_fallback.Child, _child)) _fallback.Child = null;
            // The child returns to being a logical child of this element after the Popup releases
            // it.
            if (_child != null) AddLogicalChild(_child);
        }
        /// <summary>
        /// Space in device-independent pixels below which the overlay prefers to open upward, if at
        /// least this much is free above.
        /// </summary>
        private const double ReserveHeight = 250;
        private void Close()
        {
            // Clearing the cached direction makes the next open decide above or below again from
            // fresh measurements.
            _wantsTop = null;
            _dirPos = new Point(double.NaN, double.NaN);
            _dirAnchorHeight = -1;
            _dirWin = new Size(0, 0);
            UnhookFallbackWindow();
            if (_inFallback)
            {
                _inFallback = false;
                if (_fallback != null && _fallback.IsOpen) _fallback.IsOpen = false;
                if (_fallback != null && ReferenceEquals(_fallback.Child, _child)) _fallback.Child = null;
                if (_child != null) AddLogicalChild(_child);
            }
            if (_adorner != null && _layer != null && _added)
            {
                try { _layer.Remove(_adorner); } catch { }
            }
            _added = false;
            UnhookWindow();
            StopTracking();
            var h = Closed; if (h != null) h(this, EventArgs.Empty);
        }
        private void OpenFallback(UIElement anchor)
        {
            if (_child == null) return;
            UnhookWindow();
            if (_fallback == null)
            {
                _fallback = new Popup { AllowsTransparency = true, Placement = PlacementMode.Bottom };
                _fallback.Opened += (s, e) => { var h = Opened; if (h != null) h(this, EventArgs.Empty); };
                // Keeps IsOpen in step when the Popup closes itself, for example on an outside
                // click when StaysOpen is false.
                _fallback.Closed += (s, e) => { if (IsOpen && _inFallback) IsOpen = false; };
            }
            if (!ReferenceEquals(_fallback.Child, _child))
            {
                // An element can have only one logical parent, and the Popup takes the child as
                // its own logical child, so this element gives it up first.
                RemoveLogicalChild(_child);
                _fallback.Child = _child;
                _inFallback = true;
            }
            _fallback.StaysOpen = StaysOpen;
            _fallback.PlacementTarget = anchor;
            _fallback.IsOpen = true;
            HookFallbackWindow(anchor);
        }
        private void HookFallbackWindow(UIElement anchor)
        {
            var win = Window.GetWindow(anchor);
            // Already listening to this window, so no re-subscribe is needed.
            if (ReferenceEquals(win, _fallbackWin)) return;
            UnhookFallbackWindow();
            _fallbackWin = win;
            if (_fallbackWin != null) _fallbackWin.Deactivated += FallbackWin_Deactivated;
        }
        private void UnhookFallbackWindow()
        {
            if (_fallbackWin != null) _fallbackWin.Deactivated -= FallbackWin_Deactivated;
            _fallbackWin = null;
        }
        private void FallbackWin_Deactivated(object sender, EventArgs e)
        {
            if (IsOpen) IsOpen = false;
        }
        private void AddToLayer()
        {
            if (_adorner == null || _layer == null) return;
            if (_added) return;
            // If Add throws, one attempt is made to remove any stale registration and add again;
            // if that fails too, _added stays false.
            try { _layer.Add(_adorner); }
            catch
            {
                try { _layer.Remove(_adorner); } catch { }
                try { _layer.Add(_adorner); } catch { return; }
            }
            _added = true;
        }
        private void EnsureAdorner(UIElement anchor)
        {
            var layer = AdornerLayer.GetAdornerLayer(anchor);
            // Leaving _adorner null here is what makes Open switch to the fallback popup.
            if (layer == null) { ReleaseAdorner(); return; }
            if (_adorner != null && ReferenceEquals(_anchor, anchor) && ReferenceEquals(_layer, layer)) return;
            ReleaseAdorner();
            _anchor = anchor; _layer = layer;
            // The adorner takes the child as its visual child, so ReleaseAdorner must detach it
            // before the child can be placed elsewhere.
            _adorner = new OverlayAdorner(anchor, _child);
        }
        private void ReleaseAdorner()
        {
            if (_adorner != null)
            {
                if (_layer != null && _added) { try { _layer.Remove(_adorner); } catch { } }
                _adorner.DetachChild();
            }
            _added = false;
            _adorner = null; _layer = null; _anchor = null;
        }
        private void UpdatePlacement()
        {
            if (_adorner == null || _child == null) return;
            // Measured with unlimited space so DesiredSize is the child's natural size; a zero
            // width means it has nothing to show yet and placement is skipped.
            _child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var size = _child.DesiredSize;
            if (size.Width <= 0) return;
            var anchor = _anchor ?? (UIElement)this;
            var anchorH = HeightOf(anchor);
            double y = anchorH + 2;
            double x = 0;
            var win = _window ?? Window.GetWindow(anchor);
            var anchorPos = new Point(double.NaN, double.NaN);
            if (win != null && win.ActualWidth > 0)
            {
                anchorPos = anchor.TranslatePoint(new Point(0, 0), win);
                var winBottom = win.ActualHeight;
                GetScrollBottom(anchor, win, ref winBottom);
                // Example: anchor at Y 500 with height 30 in a 700-high window with no scroller
                // gives spaceBelow 166 and spaceAboveWin 496, so DecideTop chooses above because
                // 166 < 250 and 496 ≥ 250.
                double spaceBelow = winBottom - (anchorPos.Y + anchorH) - 4;
                double spaceAboveWin = anchorPos.Y - 4;
                double spaceBelowWin = win.ActualHeight - (anchorPos.Y + anchorH) - 4;
                // The decision is kept while the anchor and window stay within half a pixel, so a
                // child that grows or shrinks does not flip between above and below.
                bool inputsUnchanged = _wantsTop.HasValue && Math.Abs(anchorPos.X - _dirPos.X) < 0.5 && Math.Abs(anchorPos.Y - _dirPos.Y) < 0.5 && Math.Abs(anchorH - _dirAnchorHeight) < 0.5 && Math.Abs(win.ActualWidth - _dirWin.Width) < 0.5 && Math.Abs(win.ActualHeight - _dirWin.Height) < 0.5;
                if (!inputsUnchanged)
                {
                    _wantsTop = DecideTop(spaceBelow, spaceAboveWin, spaceBelowWin, size);
                    _dirPos = anchorPos; _dirAnchorHeight = anchorH; _dirWin = new Size(win.ActualWidth, win.ActualHeight);
                }
                if (_wantsTop.Value) y = -(size.Height + 2);
                // Example: anchor X 900, child width 300, window width 1000 gives overflow 900 +
                // 300 − 994 = 206 and x = −min(206, 894) = −206; the shift never moves the left
                // edge past 6 pixels from the window edge.
                var overflow = anchorPos.X + size.Width - (win.ActualWidth - 6);
                if (overflow > 0) x = -Math.Min(overflow, Math.Max(0, anchorPos.X - 6));
            }
            else if (Placement == PlacementMode.Top)
            {
                y = -(size.Height + 2);
            }
            _adorner.Offset = new Point(x, y);
            _adorner.InvalidateArrange();
            _lastChildHeight = size.Height;
            // Only a real window position is stored, so TrackAnchor compares against measured
            // values.
            if (!double.IsNaN(anchorPos.X)) { _lastPos = anchorPos; _lastHeight = anchorH; _lastWidth = WidthOf(anchor); }
        }
        /// <summary>
        /// Rules checked in order: explicit Top placement, too little room below with at least
        /// ReserveHeight above, then more room above than below in the window when the child fits
        /// above.
        /// </summary>
        private bool DecideTop(double below, double aboveWin, double belowWin, Size size)
        {
            if (Placement == PlacementMode.Top) return true;
            if (below < ReserveHeight && aboveWin >= ReserveHeight) return true;
            if (aboveWin > belowWin && aboveWin >= size.Height) return true;
            return false;
        }
        private static void GetScrollBottom(UIElement anchor, Window win, ref double bottom)
        {
            var sv = FindScroller(anchor);
            if (sv == null) return;
            var viewportH = sv.ActualHeight;
            if (viewportH <= 0) return;
            var pos = sv.TranslatePoint(new Point(0, 0), win);
            if (double.IsNaN(pos.Y)) return;
            double visTop = Math.Max(0, pos.Y);
            double visBottom = Math.Min(win.ActualHeight, pos.Y + viewportH);
            // A scroller whose visible part is under 60 pixels tall is ignored and the window
            // bottom is used.
            if (visBottom - visTop < 60) return;
            bottom = visBottom;
        }
        /// <summary>
        /// Walks from the anchor itself upward through visual parents, or logical parents for
        /// non-visual nodes, to the first visible ScrollViewer with height.
        /// </summary>
        private static ScrollViewer FindScroller(UIElement anchor)
        {
            DependencyObject cur = anchor;
            while (cur != null)
            {
                var sv = cur as ScrollViewer;
                if (sv != null && sv.IsVisible && sv.ActualHeight > 0) return sv;
                cur = (cur is Visual) ? VisualTreeHelper.GetParent(cur) : LogicalTreeHelper.GetParent(cur);
            }
            return null;
        }
        private void DeferPlacement()
        {
            // Loaded priority runs after pending layout, so actual sizes are final when placement
            // is recomputed.
            Dispatcher.BeginInvoke(new Action(() => { if (IsOpen) UpdatePlacement(); }), DispatcherPriority.Loaded);
        }
        private static double HeightOf(UIElement element) { var fe = element as FrameworkElement; return fe == null ? 0 : fe.ActualHeight; }
        private static double WidthOf(UIElement element) { var fe = element as FrameworkElement; return fe == null ? 0 : fe.ActualWidth; }
        private void TrackAnchor()
        {
            if (!IsOpen) { StopTracking(); return; }
            var anchor = _anchor ?? (UIElement)this;
            // A hidden anchor closes the overlay rather than leaving it floating.
            if (!anchor.IsVisible) { IsOpen = false; return; }
            var win = _window ?? Window.GetWindow(anchor);
            if (win == null) return;
            var pos = anchor.TranslatePoint(new Point(0, 0), win);
            if (Math.Abs(pos.X - _lastPos.X) > 0.5 || Math.Abs(pos.Y - _lastPos.Y) > 0.5 || Math.Abs(HeightOf(anchor) - _lastHeight) > 0.5 || Math.Abs(WidthOf(anchor) - _lastWidth) > 0.5)
            {
                UpdatePlacement(); return;
            }
            // The child's last measured height is checked separately so a child that changes size
            // is re-placed even when the anchor stays put.
            var h = (_child != null) ? _child.DesiredSize.Height : 0;
            if (Math.Abs(h - _lastChildHeight) > 0.5) UpdatePlacement();
        }
        private DispatcherTimer _track;
        private void StartTracking()
        {
            if (_track == null)
            {
                // The anchor is polled at Input priority because its movement inside scrolling or
                // resizing layouts raises no single event here.
                _track = new DispatcherTimer(DispatcherPriority.Input) { Interval = TimeSpan.FromMilliseconds(150) };
                _track.Tick += (s, e) => TrackAnchor();
            }
            _track.Start();
        }
        private void StopTracking() { if (_track != null) _track.Stop(); }
        private void HookWindow()
        {
            var win = Window.GetWindow(_anchor ?? (UIElement)this);
            // Rehooking is skipped only when already hooked to the same window and anchor;
            // otherwise old handlers are removed first so none are attached twice.
            if (_hooked && ReferenceEquals(win, _window) && ReferenceEquals(_anchor, _hookAnchor)) return;
            UnhookWindow();
            _window = win;
            if (_window == null) return;
            _window.PreviewMouseDown += Window_PreviewMouseDown;
            _window.Deactivated += Window_Deactivated;
            var app = Application.Current;
            // The application Deactivated handler is tracked by its own flag so it is added once
            // however many times this method runs.
            if (app != null && !_appHooked) { app.Deactivated += App_Deactivated; _appHooked = true; }
            // Registered with handledEventsToo so focus changes are seen even when another handler
            // has marked the event handled.
            if (_anchor != null) _anchor.AddHandler(Keyboard.LostKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(Anchor_LostKeyboardFocus), true);
            if (_child != null) _child.AddHandler(UIElement.LostFocusEvent, _childLostFocus, true);
            _hooked = true;
            _hookAnchor = _anchor;
            StartTracking();
        }
        private void UnhookWindow()
        {
            if (!_hooked) return;
            if (_window != null) { _window.PreviewMouseDown -= Window_PreviewMouseDown; _window.Deactivated -= Window_Deactivated; }
            var app = Application.Current;
            if (app != null && _appHooked) { app.Deactivated -= App_Deactivated; _appHooked = false; }
            // Delegates built from the same method and target compare equal, so this removes the
            // handler added in HookWindow.
            if (_anchor != null) _anchor.RemoveHandler(Keyboard.LostKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(Anchor_LostKeyboardFocus));
            if (_child != null) _child.RemoveHandler(UIElement.LostFocusEvent, _childLostFocus);
            _hooked = false;
            _hookAnchor = null;
            _window = null;
            StopTracking();
        }
        private readonly RoutedEventHandler _childLostFocus;
        private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!IsOpen) return;
            var src = e.OriginalSource as DependencyObject;
            // Clicks inside the overlay or on the anchor keep it open; any other click in the
            // window closes it.
            if (IsWithin(_child, src)) return;
            if (IsWithin(_anchor ?? (UIElement)this, src)) return;
            IsOpen = false;
        }
        private void Window_Deactivated(object sender, EventArgs e) { if (IsOpen) IsOpen = false; }
        private void App_Deactivated(object sender, EventArgs e) { if (IsOpen) IsOpen = false; }
        private void Anchor_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (StaysOpen) return;
            // Deferred at Background priority so keyboard focus has settled on its new element
            // before the checks run.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!IsOpen) return;
                if (IsFocusWithin(_child)) return;
                if (IsFocusWithin(_anchor)) return;
                if (IsMouseOver) return;
                IsOpen = false;
            }), DispatcherPriority.Background);
        }
        private static bool IsFocusWithin(UIElement element)
        {
            if (element == null) return false;
            if (element.IsKeyboardFocusWithin) return true;
            return false;
        }
        private static bool IsWithin(DependencyObject root, DependencyObject node)
        {
            while (node != null)
            {
                if (ReferenceEquals(node, root)) return true;
                // Content elements such as text runs are not visuals, so the walk switches to the
                // logical tree for them.
                node = (node is Visual || node is System.Windows.Media.Media3D.Visual3D) ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node);
            }
            return false;
        }
        private OverlayAdorner _adorner;
        private AdornerLayer _layer;
        private UIElement _anchor;
        private Window _window;
        private Point _lastPos;
        private bool? _wantsTop;
        private bool _added;
        private bool _hooked;
        private UIElement _hookAnchor;
        private Popup _fallback;
        private bool _inFallback;
        private Window _fallbackWin;
        private bool _appHooked;
    }
    /// <summary>
    /// Hosts the popup's child in an adorner layer above the adorned anchor, arranging it at Offset
    /// in the anchor's coordinate space.
    /// </summary>
    internal sealed class OverlayAdorner : Adorner
    {
        private readonly UIElement _child;
        private Point _offset;
        public OverlayAdorner(UIElement adornedElement, UIElement child) : base(adornedElement)
        {
            _child = child;
            IsHitTestVisible = true;
            AddVisualChild(child);
        }
        public void DetachChild()
        {
            if (_child != null) RemoveVisualChild(_child);
        }
        public Point Offset
        {
            get { return _offset; }
            // Only a changed offset triggers a new arrange pass.
            set { if (_offset == value) return; _offset = value; InvalidateArrange(); }
        }
        /// <summary>
        /// The adorner always reports exactly one child, the element passed to the constructor.
        /// </summary>
        protected override int VisualChildrenCount { get { return 1; } }
        protected override Visual GetVisualChild(int index) { return _child; }
        protected override Size MeasureOverride(Size constraint)
        {
            _child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // Reports zero size so the adorner takes no layout space; the child is still measured
            // for the arrange step.
            return new Size(0, 0);
        }
        protected override Size ArrangeOverride(Size finalSize)
        {
            // The child is drawn at its natural size, shifted by Offset from the anchor's top-left
            // corner, for example (−206, 32) for the traced overflow case with a 30-high anchor.
            _child.Arrange(new Rect(_offset.X, _offset.Y, _child.DesiredSize.Width, _child.DesiredSize.Height));
            return finalSize;
        }
    }
}
