/*
 * Previews a document before printing. Whenever the window loads or the settings or print scale
 * change, DocPrintService builds the document, the paginator yields pages one at a time, and each
 * page visual is wrapped in a PageHost inside a bordered stack. Zoom is view-only and scales every
 * host. Print scale is stored in the config, saved, and triggers a full rebuild. Printing goes
 * through DocPrintService and bumps the document's print count, then a toast closes the window
 * after 900 ms. The DocumentPage objects are kept so they can be disposed on each rebuild and on
 * close.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
    public partial class PrintPreviewWindow : Window
    {
        private readonly DocPrintModel _model;
        private readonly DocPrintConfig _cfg;
        /// <summary>
        /// These two lists are filled together, one entry per page. _pages exists so its
        /// DocumentPage objects can be disposed later.
        /// </summary>
        private readonly List<PageHost> _pageHosts = new List<PageHost>();
        private readonly List<DocumentPage> _pages = new List<DocumentPage>();
        /// <summary>
        /// Placeholder size until RebuildPreview replaces it with the configured preview size.
        /// </summary>
        private Size _pageSize = new Size(1020, 700);
        /// <summary>
        /// View magnification, separate from the persisted print scale. ApplyZoom keeps it between
        /// 0.25 and 4.0.
        /// </summary>
        private double _zoom = 1.0;
        /// <summary>
        /// False while code writes to the scale combo, so the combo's handlers ignore changes that
        /// code makes.
        /// </summary>
        private bool _scaleUiReady;

        public PrintPreviewWindow(DocPrintModel model, DocPrintConfig cfg)
        {
            InitializeComponent();
            // A null model or config falls back to a fresh model or the config loaded from file,
            // so later code never checks for null.
            _model = model ?? new DocPrintModel();
            _cfg = cfg ?? DocPrintConfig.Load("wholesale_print_config.json");

            // Preset choices only. ParseScaleText also accepts any typed whole number from 50 to
            // 100.
            foreach (int p in new[] { 100, 95, 90, 85, 80, 75 })
                CmbPrintScale.Items.Add(p + "%");

            var title = DocPrintService.ResolveTitle(_model, _cfg);
            Title = "打印预览 - " + title;
            TxtTitle.Text = title + " " + _model.DocumentNo;
            Loaded += (s, e) => RebuildPreview();
            PreviewKeyDown += (s, e) => { if (e.Key == Key.Escape) Close(); };
            Closed += (s, e) =>
            {
                // Each Dispose is wrapped so that one failure does not stop the remaining pages
                // from being released.
                foreach (var p in _pages) { try { p.Dispose(); } catch { } }
                _pages.Clear();
            };
        }

        private void RebuildPreview()
        {
            try
            {
                var doc = DocPrintService.BuildDocument(_model, _cfg);
                _pageSize = DocPrintService.GetPreviewPageSize(_cfg);
                doc.PageWidth = _pageSize.Width;
                doc.PageHeight = _pageSize.Height;
                var paginator = ((IDocumentPaginatorSource)doc).DocumentPaginator;
                paginator.PageSize = _pageSize;
                // The percent value is normalised and turned into a factor, so 90 becomes 0.9. It
                // shrinks the content inside each host but not the page box.
                double effScale = DocPrintConfig.NormalizeScale(_cfg.PrintScale) / 100.0;
                SyncScaleUi();

                // Old hosts, children and pages are released before new ones are made, so a
                // rebuild never mixes pages from two builds.
                _pageHosts.Clear();
                PageStack.Children.Clear();
                foreach (var p in _pages) { try { p.Dispose(); } catch { } }
                _pages.Clear();

                int n = 0;
                // Pages are pulled until GetPage throws or returns no visual. The cap of 1000
                // bounds the loop.
                for (int i = 0; i < 1000; i++)
                {
                    DocumentPage page;
                    try { page = paginator.GetPage(i); } catch { break; }
                    if (page == null || page.Visual == null) break;
                    _pages.Add(page);
                    var host = new PageHost(page.Visual, _pageSize, _zoom, effScale);
                    _pageHosts.Add(host);
                    var border = new Border
                    {
                        Background = Brushes.White,
                        BorderThickness = new Thickness(1),
                        Margin = new Thickness(0, 0, 0, 12),
                        Child = host,
                        SnapsToDevicePixels = true
                    };
                    // A dynamic resource reference, so the border colour follows the "Border"
                    // resource if it changes later.
                    border.SetResourceReference(Border.BorderBrushProperty, "Border");
                    PageStack.Children.Add(border);
                    n++;
                }
                if (PageStack.Children.Count == 0)
                {
                    PageStack.Children.Add(new TextBlock { Text = "预览内容为空", Margin = new Thickness(20) });
                }
                // Never shows fewer than one page, even when nothing was produced.
                TxtPages.Text = "共 " + Math.Max(1, n) + " 页";
                // Each host already received _zoom, so this call mainly refreshes the zoom label.
                ApplyZoom(_zoom);
            }
            catch (Exception ex)
            {
                ModernMessageBox.Show("生成预览失败: " + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error, this);
            }
        }

        private void ApplyZoom(double z)
        {
            if (z < 0.25) z = 0.25;
            if (z > 4.0) z = 4.0;
            _zoom = z;
            foreach (var h in _pageHosts) h.SetZoom(z);
            // Label is rounded to whole percent. Two zoom-ins from 100% give 1.5625, shown as
            // 156%.
            TxtZoom.Text = ((int)Math.Round(z * 100)) + "%";
        }

        /// <summary>
        /// Each step divides or multiplies by 1.25, so from 100% one zoom-out gives 80% and one
        /// zoom-in gives 125%.
        /// </summary>
        private void BtnZoomOut_Click(object sender, RoutedEventArgs e) { ApplyZoom(_zoom / 1.25); }
        private void BtnZoomIn_Click(object sender, RoutedEventArgs e) { ApplyZoom(_zoom * 1.25); }

        private void BtnFitWidth_Click(object sender, RoutedEventArgs e)
        {
            // The guard avoids dividing by zero before layout. For example, a 1048-wide viewport
            // and a 1020-wide page give (1048−28)/1020 = 1.0.
            if (_pageSize.Width <= 0 || PageScroll.ViewportWidth <= 0) return;
            ApplyZoom((PageScroll.ViewportWidth - 28) / _pageSize.Width);
        }

        private void BtnFitPage_Click(object sender, RoutedEventArgs e)
        {
            if (_pageSize.Width <= 0 || _pageSize.Height <= 0) return;
            double zw = (PageScroll.ViewportWidth - 28) / _pageSize.Width;
            double zh = (PageScroll.ViewportHeight - 16) / _pageSize.Height;
            // The smaller of the width and height ratios is used so the whole page fits both ways.
            // ApplyZoom still clamps the result.
            ApplyZoom(Math.Min(zw, zh));
        }

        private void BtnSettings_Click(object sender, RoutedEventArgs e)
        {
            // The dialog gets the same config object, so on OK the title and preview are rebuilt
            // from whatever it changed there.
            var dlg = new DocPrintSettingsDialog(_cfg, _model.Title) { Owner = this };
            if (dlg.ShowDialog() == true)
            {
                var title = DocPrintService.ResolveTitle(_model, _cfg);
                Title = "打印预览 - " + title;
                TxtTitle.Text = title + " " + _model.DocumentNo;
                RebuildPreview();
            }
        }

        private void SyncScaleUi()
        {
            // The flag is cleared around the assignment and restored in finally, even if setting
            // Text throws.
            _scaleUiReady = false;
            try
            {
                CmbPrintScale.Text = DocPrintConfig.NormalizeScale(_cfg.PrintScale) + "%";
            }
            finally
            {
                _scaleUiReady = true;
            }
        }

        private void CmbPrintScale_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_scaleUiReady) return;
            var picked = CmbPrintScale.SelectedItem as string;
            // The picked item is copied into Text because ApplyPrintScaleFromUi parses Text, not
            // the selection.
            if (picked != null) CmbPrintScale.Text = picked;
            ApplyPrintScaleFromUi();
        }

        private void CmbPrintScale_LostFocus(object sender, RoutedEventArgs e)
        {
            if (!_scaleUiReady) return;
            // Invalid typed text is replaced with the current config value instead of being kept.
            if (ParseScaleText(CmbPrintScale.Text) < 0)
            {
                SyncScaleUi();
                return;
            }
            ApplyPrintScaleFromUi();
        }

        private void ApplyPrintScaleFromUi()
        {
            if (!_scaleUiReady) return;
            int val = ParseScaleText(CmbPrintScale.Text);
            if (val < 0) return;
            val = DocPrintConfig.NormalizeScale(val);
            // An unchanged normalised value neither saves nor rebuilds. This avoids a second
            // rebuild when a sync or selection lands on the same scale.
            if (val == DocPrintConfig.NormalizeScale(_cfg.PrintScale)) return;
            _cfg.PrintScale = val;
            // The new scale is persisted before the preview is rebuilt with it.
            _cfg.Save();
            RebuildPreview();
        }

        /// <summary>
        /// Returns -1 for blank, non-integer or out-of-range text. ASCII and full-width percent
        /// signs are stripped, so " 85％ " gives 85 and "45%" gives -1.
        /// </summary>
        private static int ParseScaleText(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return -1;
            s = s.Trim().TrimEnd('%', '％').Trim();
            int v;
            if (!int.TryParse(s, out v)) return -1;
            if (v < 50 || v > 100) return -1;
            return v;
        }

        private void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only a true result counts as printed. A failure to increase the print count is
                // swallowed so it cannot block the toast or close.
                if (DocPrintService.Print(_model, _cfg))
                {
                    try { DocStateHelper.IncreasePrintCount(_model.DocumentNo); } catch { }
                    // If no toast can be shown, the window closes at once. Otherwise the toast's
                    // timer closes it.
                    if (!ShowPrintedToast()) Close();
                }
            }
            catch (Exception ex)
            {
                ModernMessageBox.Show("打印失败: " + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error, this);
            }
        }

        private bool ShowPrintedToast()
        {
            // The toast is overlaid as a child of the root, so it needs the window content to be a
            // Panel.
            var panel = this.Content as Panel;
            if (panel == null) return false;
            var bg = new SolidColorBrush(Color.FromArgb(232, 22, 163, 74));
            var border = new Border
            {
                Background = bg,
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(24, 14, 24, 14),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false,
                Effect = new DropShadowEffect { BlurRadius = 12, ShadowDepth = 2, Opacity = 0.35 },
                Child = new TextBlock
                {
                    Text = "✓ 已发送到打印机",
                    Foreground = Brushes.White,
                    FontSize = 18,
                    FontWeight = FontWeights.SemiBold
                }
            };
            panel.Children.Add(border);
            // After 900 ms the timer stops itself and closes the window, and
            // IsHitTestVisible=false keeps the toast from taking clicks meanwhile.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                Close();
            };
            timer.Start();
            return true;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) { Close(); }

        /// <summary>
        /// Hosts one page visual. It reports the page size times the zoom as its desired size and
        /// applies the zoom as a transform during arrange.
        /// </summary>
        private sealed class PageHost : FrameworkElement
        {
            private readonly ContainerVisual _holder;
            private readonly Size _pageSize;
            private double _zoom;

            public PageHost(Visual pageVisual, Size pageSize, double zoom, double printScale)
            {
                _holder = new ContainerVisual();
                // Print scale is applied through an inner container only when it is below 100%. At
                // full scale the visual is attached directly.
                if (printScale < 0.999)
                {
                    var content = new ContainerVisual
                    {
                        Transform = new ScaleTransform(printScale, printScale)
                    };
                    content.Children.Add(pageVisual);
                    _holder.Children.Add(content);
                }
                else
                {
                    _holder.Children.Add(pageVisual);
                }
                _pageSize = pageSize;
                _zoom = zoom;
                // AddVisualChild, together with the two overrides below, exposes _holder as this
                // element's single visual child.
                AddVisualChild(_holder);
                IsHitTestVisible = false;
            }

            public void SetZoom(double z)
            {
                _zoom = z;
                // Invalidating measure leads to a new measure and arrange pass, and the arrange
                // step applies the new zoom transform.
                InvalidateMeasure();
            }

            protected override int VisualChildrenCount { get { return 1; } }
            protected override Visual GetVisualChild(int index) { return _holder; }

            protected override Size MeasureOverride(Size availableSize)
            {
                // A 1020×700 page at zoom 1.25 asks for 1275×875.
                return new Size(_pageSize.Width * _zoom, _pageSize.Height * _zoom);
            }

            protected override Size ArrangeOverride(Size finalSize)
            {
                // This outer zoom multiplies the inner print scale, so 90% print scale at 125%
                // zoom draws content at 1.125 times its size.
                _holder.Transform = new ScaleTransform(_zoom, _zoom);
                return finalSize;
            }
        }
    }
}
