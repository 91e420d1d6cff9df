/*
 * Edit dialog for one product-and-store split rule. The caller supplies the product and store
 * choices plus the current rates and customer numbers, and the user edits six rate boxes and six
 * number boxes. Every rate box change recomputes the live sum label. Saving repeats the checks
 * strictly and refuses negative rates, rates over 100 or totals over 100. Result stays null unless
 * the save succeeds, so callers should read it only after DialogResult is true.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TalraNix.Client.WPF.Controls;
using WinMB = System.Windows.MessageBox;

namespace TalraNix.Client.WPF.Dialogs
{
    /// <summary>
    /// 门店商品分账记录（v4.5.3）：手动新增 / 编辑一行「商品 × 门店」分账比例。
    ///
    /// 商品 / 门店下拉由调用方传入。
    ///
    /// 字段：
    ///  - 下拉 CboProduct / CboStore（ComboBox）
    ///  - 六档(store/pt/thmd/fkmd/dsf/split)：各一个 比例(%) 文本框 + 一个 客户编号 文本框
    /// </summary>
    public partial class ShopStoreSplitEditDialog : Window
    {
        /// <summary>
        /// Fixes the level order used when saving, and the same six keys index the rate and number
        /// dictionaries that are passed in and returned.
        /// </summary>
        public static readonly string[] LevelKeys = new[] { "store", "pt", "thmd", "fkmd", "dsf", "split" };

        public EditResult Result { get; private set; }

        public ShopStoreSplitEditDialog(
            IEnumerable<IdName> products,
            IEnumerable<IdName> stores,
            int productId,
            string productName,
            int storeId,
            string storeCode,
            Dictionary<string, double> rates,
            Dictionary<string, string> nos)
        {
            InitializeComponent();

            // If the edited product is absent from the supplied list, it is added at the front
            // under the caller's name so the current selection can still be shown. A null list is
            // treated as empty.
            var productList = (products ?? Enumerable.Empty<IdName>()).ToList();
            if (productId > 0 && !productList.Any(p => p.Id == productId))
            {
                productList.Insert(0, new IdName { Id = productId, Name = productName });
            }
            CboProduct.ItemsSource = productList;
            if (productId > 0) CboProduct.SelectedValue = productId;

            var storeList = (stores ?? Enumerable.Empty<IdName>()).ToList();
            if (storeId > 0 && !storeList.Any(s => s.Id == storeId))
            {
                // The inserted store entry shows the store code as its name.
                storeList.Insert(0, new IdName { Id = storeId, Name = storeCode });
            }
            CboStore.ItemsSource = storeList;
            if (storeId > 0) CboStore.SelectedValue = storeId;

            SetRate(TxtStoreRate, "store", rates);
            SetRate(TxtPtRate, "pt", rates);
            SetRate(TxtThmdRate, "thmd", rates);
            SetRate(TxtFkmdRate, "fkmd", rates);
            SetRate(TxtDsfRate, "dsf", rates);
            SetRate(TxtSplitRate, "split", rates);

            SetNo(TxtStoreNo, "store", nos);
            SetNo(TxtPtNo, "pt", nos);
            SetNo(TxtThmdNo, "thmd", nos);
            SetNo(TxtFkmdNo, "fkmd", nos);
            SetNo(TxtDsfNo, "dsf", nos);
            SetNo(TxtSplitNo, "split", nos);

            LblTip.Text = "团购订单下单时按「订单所属门店 × 商品」取这行规则，按行实付金额 × 比例向下取整到分算六档金额；没有规则的门店商品整单不分账，主体留存 100%。";
            UpdateSum();
        }

        private static void SetRate(TextBox box, string key, Dictionary<string, double> rates)
        {
            double value;
            // A zero or absent rate leaves the box as it is rather than writing 0. Values are
            // written with the invariant culture, so the dot decimal parses back in ReadRate.
            if (rates != null && rates.TryGetValue(key, out value) && value != 0)
            {
                box.Text = value.ToString("0.####", CultureInfo.InvariantCulture);
            }
        }

        private static void SetNo(TextBox box, string key, Dictionary<string, string> nos)
        {
            string value;
            if (nos != null && nos.TryGetValue(key, out value) && !string.IsNullOrEmpty(value))
            {
                box.Text = value;
            }
        }

        private static double ReadRate(TextBox box)
        {
            double v;
            // Blank or unparsable text counts as 0. Parsing always uses the invariant culture, so
            // the dot is the decimal separator whatever the system culture is.
            return double.TryParse((box.Text ?? "").Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        private void Rate_Changed(object sender, TextChangedEventArgs e)
        {
            UpdateSum();
        }

        private void UpdateSum()
        {
            double sum = ReadRate(TxtStoreRate) + ReadRate(TxtPtRate) + ReadRate(TxtThmdRate)
                       + ReadRate(TxtFkmdRate) + ReadRate(TxtDsfRate) + ReadRate(TxtSplitRate);
            // Rounding to four places and comparing against 100.0001 keeps float noise from
            // flagging a sum that is really 100, such as 33.3333 + 33.3333 + 33.3334.
            sum = Math.Round(sum, 4);
            LblSum.Text = string.Format("六档比例合计 {0:0.####}%　主体留存 {1:0.####}%", sum, Math.Round(100 - sum, 4));
            LblSum.Foreground = sum > 100.0001
                ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xB9, 0x1C, 0x1C))
                : (Brush)Application.Current.TryFindResource("TextPrimary");
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            int productId = 0, storeId = 0;
            var p = CboProduct.SelectedItem as IdName;
            if (p != null) productId = p.Id;
            var s = CboStore.SelectedItem as IdName;
            if (s != null) storeId = s.Id;

            // Selection is read from SelectedItem, so having no selection or an entry with Id 0
            // blocks saving.
            if (productId <= 0) { WinMB.Show(this, "请先选择商品。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            if (storeId <= 0) { WinMB.Show(this, "请先选择门店。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            var rateBoxes = new Dictionary<string, TextBox>
            {
                { "store", TxtStoreRate }, { "pt", TxtPtRate }, { "thmd", TxtThmdRate },
                { "fkmd", TxtFkmdRate }, { "dsf", TxtDsfRate }, { "split", TxtSplitRate }
            };
            var noBoxes = new Dictionary<string, TextBox>
            {
                { "store", TxtStoreNo }, { "pt", TxtPtNo }, { "thmd", TxtThmdNo },
                { "fkmd", TxtFkmdNo }, { "dsf", TxtDsfNo }, { "split", TxtSplitNo }
            };

            var result = new EditResult { ProductId = productId, StoreId = storeId };
            double total = 0;
            foreach (var key in LevelKeys)
            {
                var rate = ReadRate(rateBoxes[key]);
                // Checks stop at the first bad level and return without setting Result, so the
                // dialog stays open.
                if (rate < 0) { WinMB.Show(this, "比例不能为负数。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                if (rate > 100) { WinMB.Show(this, "比例不能超过 100%。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                result.Rates[key] = Math.Round(rate, 4);
                result.Nos[key] = (noBoxes[key].Text ?? "").Trim();
                // The total adds the unrounded rates and is rounded once afterwards, which matches
                // the live sum shown by UpdateSum.
                total += rate;
            }
            total = Math.Round(total, 4);
            if (total > 100.0001)
            {
                WinMB.Show(this, "六档比例合计不能超过 100%（当前 " + total.ToString("0.####") + "%），主体留存不能为负。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Result is assigned before DialogResult so that it is ready when the dialog returns
            // to the caller.
            Result = result;
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling leaves Result null.
            DialogResult = false;
            Close();
        }

        /// <summary>返回保存时的入参。</summary>
        public sealed class EditResult
        {
            public int ProductId { get; set; }
            public int StoreId { get; set; }
            public string StoreCode { get; set; }
            public Dictionary<string, double> Rates { get; } = new Dictionary<string, double>();
            public Dictionary<string, string> Nos { get; } = new Dictionary<string, string>();
        }
    }
}
