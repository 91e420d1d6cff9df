/*
 * Lets a user edit a product's main picture and an ordered list of detail pictures stored on the
 * server. SetProduct resets all state and starts LoadAsync once the control is loaded. LoadAsync
 * fetches the picture URLs, then decodes previews in the background. Picking a file uploads it as
 * Base64 and gets back a URL, which is kept only locally, and every edit sets IsDirty until
 * SaveAsync posts the whole set. A load sequence number and the disposed flag drop responses that
 * arrive after a product switch or unload. The busy flag turns off the action buttons while a
 * load, upload or save runs.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 商品图片面板：主图 + 详情图（按顺序轮播）。
    /// </summary>
    public partial class ProductPicturesPanel : UserControl
    {
        /// <summary>
        /// Enforced only when adding through BtnAddPic_Click, and shown in the counter label; a
        /// list read from the server is not trimmed to it.
        /// </summary>
        public const int MaxDetailPictures = 8;

        /// <summary>
        /// 单张原图上限（3MB）：整张图以 Base64 放进 JSON 上传。
        /// </summary>
        private const int MaxBytes = 3 * 1024 * 1024;

        private int _productId;
        /// <summary>
        /// Bumped by SetProduct, by Unloaded and at the start of each LoadAsync; a load applies its
        /// results only while its captured value still equals this.
        /// </summary>
        private int _loadSeq;
        /// <summary>
        /// True only after a successful parse, so a later Loaded event does not read the same
        /// product again.
        /// </summary>
        private bool _loadedOk;
        /// <summary>
        /// Stops OnPanelLoaded from starting a second read while one is still running.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Set on Unloaded and cleared on Loaded; async continuations check it before touching
        /// controls or items.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Read by PickAndUploadAsync, SaveAsync and the reload button so that two server
        /// operations never overlap.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Empty means no main picture. LoadMainImageAsync compares against it to drop a fetch that
        /// finished after the URL changed.
        /// </summary>
        private string _mainUrl = "";

        /// <summary>是否有未保存的图片改动</summary>
        public bool IsDirty { get; private set; }

        /// <summary>
        /// Order here is the order saved as detailPictures; the list view is bound to this
        /// collection.
        /// </summary>
        public ObservableCollection<PicItem> Pics { get; } = new ObservableCollection<PicItem>();

        public ProductPicturesPanel()
        {
            InitializeComponent();

            ListPics.ItemsSource = Pics;
            // Runs after every Add, Remove, Move and Clear, so items stay numbered 1..n and the
            // count label stays current.
            Pics.CollectionChanged += delegate
            {
                RefreshIndexes();
                RefreshCounters();
            };

            Loaded += OnPanelLoaded;
            Unloaded += OnPanelUnloaded;
        }

        /// <summary>
        /// 切换到指定商品：重置状态并重新读取；productId&lt;=0 表示还没保存。
        /// </summary>
        public void SetProduct(int productId, string productName)
        {
            // Bumped first so a load still running for the previous product sees a mismatch and
            // discards its response.
            _loadSeq++;
            _productId = productId;

            _mainUrl = "";
            _loadedOk = false;
            _loading = false;
            IsDirty = false;
            // Clearing raises CollectionChanged, which resets the counter label and shows the
            // empty hint.
            Pics.Clear();
            ImgMain.Source = null;
            LblMainEmpty.Visibility = Visibility.Visible;
            LblHint.Text = "";

            // An id of zero or less means an unsaved product: the buttons stay disabled and
            // nothing is requested.
            if (productId <= 0)
            {
                SetActionsEnabled(false);
                LblTip.Text = "商品还没保存，暂不能上传图片：先在「基本信息」里填好必填项并点底部『保 存』，保存成功后本页会自动开始维护图片。";
                LblMainEmpty.Text = "先保存商品";
                LblEmpty.Text = "先保存商品，再回来上传详情图";
                LblEmpty.Visibility = Visibility.Visible;
                return;
            }

            LblTip.Text = "主图用于小程序团购卡片与单品页顶部；详情图按下方顺序轮播与长图展示。图片存在服务端，上传后点『保存图片』才生效。";
            LblMainEmpty.Text = "未设置";
            LblEmpty.Text = "还没有详情图，点右上角『添加图片…』上传";
            SetActionsEnabled(true);

            // 面板已经加载时：立刻读取；
            // 还没加载时等 Loaded 事件再读。
            if (IsLoaded)
            {
                // Not awaited; LoadAsync catches its own failures and reports them in the hint
                // label.
                LoadAsync();
            }
        }

        private void OnPanelLoaded(object sender, RoutedEventArgs e)
        {
            // Cleared so that a panel re-added to the visual tree accepts async results again.
            _disposed = false;
            if (_productId > 0 && !_loadedOk && !_loading)
            {
                // 还没保存的商品没有可读的图片：跳过读取，免得白请求一次
                LoadAsync();
            }
        }

        private void OnPanelUnloaded(object sender, RoutedEventArgs e)
        {
            // 面板卸载：让还在跑的读取/异步回填作废，不再去碰已销毁的控件
            _disposed = true;
            // Invalidates any load in flight; clearing _loading lets the next Loaded event start a
            // fresh read.
            _loadSeq++;
            _loading = false;
        }

        /// <summary>
        /// Switches all eight action buttons together; there is no per-button state.
        /// </summary>
        private void SetActionsEnabled(bool on)
        {
            BtnPickMain.IsEnabled = on;
            BtnClearMain.IsEnabled = on;
            BtnAddPic.IsEnabled = on;
            BtnDelPic.IsEnabled = on;
            BtnUpPic.IsEnabled = on;
            BtnDownPic.IsEnabled = on;
            BtnReload.IsEnabled = on;
            BtnSave.IsEnabled = on;
        }

        /// <summary>
        /// A null hint keeps the current text. When busy ends, buttons come back only for a saved
        /// product, so an unsaved one stays locked.
        /// </summary>
        private void SetBusy(bool busy, string hint = null)
        {
            _busy = busy;
            if (hint != null) LblHint.Text = hint;
            if (busy)
            {
                SetActionsEnabled(false);
                return;
            }
            if (_productId > 0) SetActionsEnabled(true);
        }

        /// <summary>
        /// Reads the main URL and detail URL list for _productId, refills Pics, then triggers image
        /// decoding. The finally block runs on every exit, including the early return when success
        /// is false, so the busy state is always released for the current load.
        /// </summary>
        private async Task LoadAsync()
        {
            if (_productId <= 0) return;

            // 序号版令牌：切商品/窗口卸载后，慢一步回来的旧请求不能把新商品的图灌进去
            int seq = ++_loadSeq;
            _loading = true;
            SetBusy(true, "正在读取图片…");
            try
            {
                string json = await ApiHelper.GetAsync("/api/product-pictures?productId=" + _productId, 10000);
                // The product may have changed or the panel unloaded during the await; in that
                // case nothing is written.
                if (_disposed || seq != _loadSeq) return;

                var jo = JObject.Parse(json);
                // A missing or null "success" counts as failure.
                if (!jo.Value<bool?>("success").GetValueOrDefault())
                {
                    LblHint.Text = "加载失败：" + jo.Value<string>("error");
                    return;
                }

                // A missing "data" object falls back to empty, leaving no main picture and no
                // detail pictures.
                var data = jo["data"] as JObject ?? new JObject();
                _mainUrl = data.Value<string>("pictureUrl") ?? "";

                var list = data["detailPictures"] as JArray ?? new JArray();
                Pics.Clear();
                foreach (var tok in list)
                {
                    // Blank entries are skipped: ["a.jpg", "", "b.jpg"] yields two items numbered
                    // 1 and 2.
                    string u = tok.ToString();
                    if (!string.IsNullOrWhiteSpace(u)) Pics.Add(new PicItem(u));
                }

                IsDirty = false;
                _loadedOk = true;
                LblHint.Text = Pics.Count > 0 ? "已读取 " + Pics.Count + " 张详情图" : "";
            }
            catch (Exception ex)
            {
                if (!_disposed && seq == _loadSeq) LblHint.Text = "加载失败：" + ex.Message;
            }
            finally
            {
                // Only the current load clears the flag, so a superseded load cannot reset a newer
                // load's state.
                if (seq == _loadSeq) _loading = false;
                if (!_disposed && seq == _loadSeq)
                {
                    SetBusy(false);
                    RefreshMain();
                    // Items are freshly created after Clear, so each one starts a thumbnail fetch;
                    // StartThumbLoad skips any that already have one.
                    foreach (var it in Pics) StartThumbLoad(it);
                }
            }
        }

        // -------------------------------
        //  图片加载（主图/缩略图共用）
        // -------------------------------

        private void RefreshMain()
        {
            // The old image is removed first so it is not shown while the new URL is still
            // downloading.
            ImgMain.Source = null;
            LblMainEmpty.Visibility = string.IsNullOrWhiteSpace(_mainUrl) ? Visibility.Visible : Visibility.Collapsed;
            if (string.IsNullOrWhiteSpace(_mainUrl)) return;

            LoadMainImageAsync(_mainUrl);
        }

        /// <summary>
        /// Not awaited by callers. If the main URL changed while this fetch was pending, the result
        /// is thrown away instead of overwriting the newer picture.
        /// </summary>
        private async Task LoadMainImageAsync(string url)
        {
            try
            {
                var img = await FetchImageAsync(url);
                if (_disposed || url != _mainUrl) return; // 期间换图了
                ImgMain.Source = img;
                LblMainEmpty.Visibility = img == null ? Visibility.Visible : Visibility.Collapsed;
            }
            catch
            {
                if (!_disposed && url == _mainUrl) LblMainEmpty.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// A non-null Thumb means the preview is already decoded, so it is not fetched again.
        /// </summary>
        private void StartThumbLoad(PicItem item)
        {
            if (item == null || item.Thumb != null) return;
            LoadThumbAsync(item);
        }

        /// <summary>
        /// On failure or an empty body, Thumb stays null and the hint reads "cannot preview"
        /// instead of "loading".
        /// </summary>
        private async Task LoadThumbAsync(PicItem item)
        {
            try
            {
                var img = await FetchImageAsync(item.Url);
                if (_disposed) return;
                item.Thumb = img;
                if (img == null) item.Hint = "无法预览";
            }
            catch
            {
                item.Hint = "无法预览";
            }
        }

        /// <summary>
        /// Returns null for a blank URL or an empty body. A URL starting with "http" (so "https"
        /// too) is downloaded directly; anything else goes through ApiHelper with a 20-second
        /// timeout.
        /// </summary>
        private static async Task<BitmapImage> FetchImageAsync(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return null;

            byte[] bytes;
            if (url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                // 绝对地址直接用 WebClient 下载
                using (var wc = new WebClient())
                {
                    bytes = await wc.DownloadDataTaskAsync(url);
                }
            }
            else
            {
                bytes = await ApiHelper.GetBytesAsync(url, 20000);
            }

            if (bytes == null || bytes.Length == 0) return null;

            var img = new BitmapImage();
            using (var ms = new MemoryStream(bytes))
            {
                img.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the MemoryStream can be
                // disposed right after.
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                // Only the width is set, so WPF scales the height to keep the aspect ratio.
                img.DecodePixelWidth = 360; // 缩略图/主图框都不大，解码小一点省内存
                img.StreamSource = ms;
                img.EndInit();
            }
            // A frozen bitmap can be used from any thread and its value no longer changes.
            img.Freeze();
            return img;
        }

        // -------------------------------
        //  按钮事件
        // -------------------------------

        private async void BtnPickMain_Click(object sender, RoutedEventArgs e)
        {
            // Null means the user cancelled, the file was too large, or the upload failed; the
            // main picture stays as it was.
            var url = await PickAndUploadAsync();
            if (url == null) return;
            _mainUrl = url;
            IsDirty = true;
            RefreshMain();
            LblHint.Text = "主图已上传，记得点『保存图片』";
        }

        private void BtnClearMain_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when there is already no main picture, so IsDirty is not set for
            // nothing.
            if (string.IsNullOrWhiteSpace(_mainUrl)) return;
            _mainUrl = "";
            IsDirty = true;
            RefreshMain();
            LblHint.Text = "已清除主图，记得点『保存图片』";
        }

        private async void BtnAddPic_Click(object sender, RoutedEventArgs e)
        {
            // Checked before the file dialog opens, so an upload never happens once the list is
            // full.
            if (Pics.Count >= MaxDetailPictures)
            {
                MessageBox.Show("详情图最多 " + MaxDetailPictures + " 张。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var url = await PickAndUploadAsync();
            if (url == null) return;
            var item = new PicItem(url);
            // Adding raises CollectionChanged, which gives the new item its number at the end of
            // the list.
            Pics.Add(item);
            StartThumbLoad(item);
            IsDirty = true;
            LblHint.Text = "详情图已上传，记得点『保存图片』";
        }

        private void BtnDelPic_Click(object sender, RoutedEventArgs e)
        {
            // 把选中的图剔出本次保存
            var item = ListPics.SelectedItem as PicItem;
            if (item == null) return;
            // Only removes the URL from the list saved next time; the uploaded file is not deleted
            // here.
            Pics.Remove(item);
            IsDirty = true;
            LblHint.Text = "已移除，记得点『保存图片』";
        }

        private void BtnUpPic_Click(object sender, RoutedEventArgs e)
        {
            MovePic(-1);
        }

        private void BtnDownPic_Click(object sender, RoutedEventArgs e)
        {
            MovePic(1);
        }

        /// <summary>
        /// A delta of -1 moves the item up and +1 moves it down. For example, with three items and
        /// the first selected, moving up gives to = -1, which is ignored. Move renumbers the items
        /// through CollectionChanged, and the selection is set again afterwards.
        /// </summary>
        private void MovePic(int delta)
        {
            var item = ListPics.SelectedItem as PicItem;
            if (item == null) return;
            int idx = Pics.IndexOf(item);
            int to = idx + delta;
            if (idx < 0 || to < 0 || to >= Pics.Count) return;
            Pics.Move(idx, to);
            ListPics.SelectedItem = item;
            IsDirty = true;
            LblHint.Text = "顺序已调整，记得点『保存图片』";
        }

        // -------------------------------
        //  上传
        // -------------------------------

        private async Task<string> PickAndUploadAsync()
        {
            // Opens a file dialog, checks the file size, uploads the file as Base64 and returns
            // the URL from the server. Returns null on cancel or on any failure, with the reason
            // in the hint label or a message box.
            if (_productId <= 0 || _busy) return null;

            var dlg = new OpenFileDialog
            {
                Title = "选择图片",
                Filter = "图片|*.jpg;*.jpeg;*.png;*.bmp;*.webp",
                Multiselect = false
            };
            var owner = Window.GetWindow(this);
            // ShowDialog returns bool?; null or false counts as cancel. With an owner window, the
            // dialog is modal to the window hosting the panel.
            if (!(owner != null ? dlg.ShowDialog(owner) : dlg.ShowDialog()).GetValueOrDefault()) return null;

            var fi = new FileInfo(dlg.FileName);
            if (fi.Length > MaxBytes)
            {
                MessageBox.Show("图片过大（单张限 3MB），请压缩后再上传。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }

            // KB uses integer division: a file of 1,536,000 bytes shows as 1500 KB.
            SetBusy(true, "正在上传 " + fi.Name + "（" + (fi.Length / 1024) + " KB）…");
            try
            {
                string path = dlg.FileName;
                string fileName = fi.Name;
                // Reading and encoding run on a pool thread, so a file of up to 3 MB does not
                // freeze the UI.
                string b64 = await Task.Run(() => Convert.ToBase64String(File.ReadAllBytes(path)));

                var payload = new { base64 = b64, fileName = fileName };
                string json = await ApiHelper.PostAsync("/api/product-image/upload", payload, 60000);
                var jo = JObject.Parse(json);

                if (!jo.Value<bool?>("success").GetValueOrDefault())
                {
                    LblHint.Text = "上传失败：" + (jo.Value<string>("message") ?? "未知错误");
                    return null;
                }

                // Prefers "url" and falls back to "fullUrl"; if both are missing, the upload
                // counts as failed.
                string url = jo.Value<string>("url") ?? jo.Value<string>("fullUrl") ?? "";
                if (url.Length == 0)
                {
                    LblHint.Text = "上传失败：服务端没有返回图片地址。";
                    return null;
                }

                LblHint.Text = "";
                return url;
            }
            catch (Exception ex)
            {
                LblHint.Text = "上传失败：" + ex.Message;
                return null;
            }
            finally
            {
                // Runs on every exit path, so the buttons come back even after an error.
                SetBusy(false);
            }
        }

        // -------------------------------
        //  保存 / 重新加载
        // -------------------------------

        private async void BtnReload_Click(object sender, RoutedEventArgs e)
        {
            if (_productId <= 0 || _busy) return;
            if (IsDirty)
            {
                if (MessageBox.Show("重新加载会丢掉还没保存的图片改动，继续？", "提示", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            }
            // Discards local edits: LoadAsync resets Pics and _mainUrl from the server and clears
            // IsDirty.
            await LoadAsync();
        }

        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            await SaveAsync();
        }

        /// <summary>
        /// 保存图片。成功返回 true。
        /// </summary>
        public async Task<bool> SaveAsync()
        {
            if (_productId <= 0)
            {
                LblHint.Text = "请先保存商品，再保存图片";
                return false;
            }
            // A busy panel returns false silently, with no hint, because another operation already
            // owns the hint label.
            if (_busy) return false;

            SetBusy(true, "正在保存图片…");
            try
            {
                var arr = new JArray();
                foreach (var it in Pics) arr.Add(it.Url);

                var payload = new
                {
                    productId = _productId,
                    pictureUrl = _mainUrl,
                    detailPictures = arr
                };
                string json = await ApiHelper.PostAsync("/api/product-pictures/save", payload);
                var jo = JObject.Parse(json);
                if (!jo.Value<bool?>("success").GetValueOrDefault())
                {
                    LblHint.Text = "保存失败：" + jo.Value<string>("message");
                    return false;
                }

                // IsDirty is cleared only on a confirmed success; on failure the edits stay
                // pending.
                IsDirty = false;
                LblHint.Text = "图片已保存（小程序下次打开即生效）";
                return true;
            }
            catch (Exception ex)
            {
                LblHint.Text = "保存失败：" + ex.Message;
                return false;
            }
            finally
            {
                SetBusy(false);
            }
        }

        // -------------------------------
        //  顺序号 / 计数
        // -------------------------------

        private void RefreshIndexes()
        {
            // Numbers are 1-based: the item at index 0 shows "1".
            for (int i = 0; i < Pics.Count; i++) Pics[i].IndexText = (i + 1).ToString();
        }

        private void RefreshCounters()
        {
            // For example, 3 pictures shows as "3/8".
            LblDetail.Text = "详情图（" + Pics.Count + "/" + MaxDetailPictures + " 张）";
            LblEmpty.Visibility = Pics.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>详情图条目（缩略图异步回填）</summary>
    public class PicItem : INotifyPropertyChanged
    {
        private BitmapImage _thumb;
        private string _hint = "加载中…";
        private string _indexText = "";

        /// <summary>图片地址</summary>
        public string Url { get; set; } = "";

        public string Name
        {
            get
            {
                // An empty URL gives an empty name. Otherwise the name is the text after the last
                // '/': "/img/a.jpg" gives "a.jpg", and a URL with no slash is returned whole
                // (LastIndexOf is -1, and -1 + 1 = 0).
                if (Url.Length <= 0) return "";
                return Url.Substring(Url.LastIndexOf('/') + 1);
            }
        }

        public BitmapImage Thumb
        {
            get { return _thumb; }
            set
            {
                if (!ReferenceEquals(_thumb, value))
                {
                    _thumb = value;
                    Raise();
                    // A decoded thumbnail clears the initial "loading" hint.
                    if (value != null) Hint = "";
                }
            }
        }

        public string Hint
        {
            get { return _hint; }
            set { if (_hint != value) { _hint = value; Raise(); } }
        }

        public string IndexText
        {
            get { return _indexText; }
            set { if (_indexText != value) { _indexText = value; Raise(); } }
        }

        public PicItem(string url)
        {
            Url = url ?? "";
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void Raise([CallerMemberName] string name = null)
        {
            var h = PropertyChanged;
            if (h != null) h(this, new PropertyChangedEventArgs(name));
        }
    }
}
