/*
 * Shows a product search grid backed by the zone-product-search API and returns the checked
 * product ids in PickedIds. SearchAsync runs once on Loaded and again on Enter or the search
 * button. Each run replaces the row list with at most 50 server results, drops ids passed to
 * ExcludeIds, and keeps a tick only on ids that reappear. OK requires at least one ticked row
 * before the dialog closes with DialogResult true.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Dialogs
{
    /// <summary>装修向导用：找商品弹窗（搜名称/条码/编码，多选后写回 zone.productIds）。</summary>
    public partial class MpZonePickDialog : Window
    {
        /// <summary>
        /// Only Picked raises PropertyChanged; the other properties are set once when the row is
        /// created.
        /// </summary>
        public sealed class Row : INotifyPropertyChanged
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public string Barcode { get; set; }
            public string ProductCode { get; set; }
            public string Unit { get; set; }
            private bool _picked;
            public bool Picked { get { return _picked; } set { if (_picked != value) { _picked = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Picked")); } } }

            public event PropertyChangedEventHandler PropertyChanged;

        }

        private ObservableCollection<Row> _rows = new ObservableCollection<Row>();
        /// <summary>
        /// Survives across searches, so excluded ids never come back in later results.
        /// </summary>
        private readonly HashSet<int> _excluded = new HashSet<int>();

        /// <summary>
        /// Replaced only in BtnOk_Click, so it still holds an empty list after Cancel.
        /// </summary>
        public List<int> PickedIds { get; private set; } = new List<int>();

        public MpZonePickDialog()
        {
            InitializeComponent();

            Grid.ItemsSource = _rows;

            // Started without awaiting; SearchAsync catches its own exceptions and shows them in a
            // message box.
            Loaded += (s, e) => SearchAsync();
        }

        private async Task SearchAsync()
        {
            try
            {
                var kw = (TxtKeyword.Text ?? "").Trim();
                // The keyword is URL-escaped, and an empty keyword omits the parameter altogether.
                var url = "/api/mp-admin/zone-product-search?limit=50" + (kw.Length > 0 ? "&keyword=" + Uri.EscapeDataString(kw) : "");
                // A null response is parsed as "{}", which fails the success check and shows
                // "查询失败".
                var j = JObject.Parse(await ApiHelper.GetAsync(url, 10000) ?? "{}");
                if (!(j.Value<bool?>("success") ?? false))
                {
                    MessageBox.Show(j.Value<string>("error") ?? "查询失败", "提示");
                    return;
                }
                // Ticks survive only for ids returned again. A ticked row missing from the new
                // results is dropped, and PickedIds can never include it.
                var curSels = _rows.Where(r => r.Picked).ToDictionary(r => r.Id, r => true); // 保留之前勾选
                _rows.Clear();
                var arr = j["rows"] as JArray ?? new JArray();
                foreach (var it in arr)
                {
                    var id = it.Value<int?>("id") ?? 0;
                    // Rows with a missing, zero or negative id are skipped.
                    if (id <= 0 || _excluded.Contains(id)) continue;
                    _rows.Add(new Row
                    {
                        Id = id,
                        Name = it.Value<string>("name") ?? "",
                        Barcode = it.Value<string>("barcode") ?? "",
                        ProductCode = it.Value<string>("productCode") ?? "",
                        Unit = it.Value<string>("unit") ?? "",
                        Picked = curSels.ContainsKey(id)
                    });
                }
                UpdatePickedText();
            }
            catch (Exception ex) { MessageBox.Show("查询失败：" + ex.Message, "提示"); }
        }

        /// <summary>从当前列表中移除指定 id 的商品。</summary>
        public void ExcludeIds(IEnumerable<int> ids)
        {
            // Can be called before or after the dialog opens, because it both filters later
            // searches and removes matching rows already shown.
            var set = new HashSet<int>(ids ?? Enumerable.Empty<int>());
            _excluded.UnionWith(set);
            foreach (var r in _rows.ToList()) if (set.Contains(r.Id)) _rows.Remove(r);
        }

        private void UpdatePickedText() => LblPicked.Text = "已选 " + _rows.Count(r => r.Picked) + " 个";

        private void TxtKeyword_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Return) SearchAsync(); }
        private void BtnSearch_Click(object sender, RoutedEventArgs e) => SearchAsync();
        private void BtnAll_Click(object sender, RoutedEventArgs e)
        {
            // Toggles as a whole: if any row is unticked, every row is ticked; if all are ticked,
            // all are cleared. Example: 3 rows with 2 ticked → all 3 ticked; clicking again → 0.
            var any = _rows.Any(r => !r.Picked);
            foreach (var r in _rows) r.Picked = any;
            UpdatePickedText();
        }
        private void BtnCancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            PickedIds = _rows.Where(r => r.Picked).Select(r => r.Id).ToList();
            // The dialog stays open when nothing is ticked.
            if (PickedIds.Count == 0) { MessageBox.Show("请先勾选商品", "提示"); return; }
            DialogResult = true; Close();
        }
    }
}
