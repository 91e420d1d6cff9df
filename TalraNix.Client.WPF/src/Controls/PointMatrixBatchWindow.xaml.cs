/*
 * Runs a dialog that changes points-matrix cells in bulk for the products matching a set of
 * filters. When the window loads, it fills the three filter combo boxes from the server. BuildBody
 * turns the current filters and the chosen mode into a JSON request body, or shows a message and
 * returns null when the input is invalid. Preview and Run each rebuild that body from the current
 * inputs, so Run does not depend on an earlier preview. Preview posts the body to the preview
 * endpoint and shows the counts it returns in TxtPreview. Run posts it to the batch-set endpoint
 * and closes the window on success.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Controls;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    public partial class PointMatrixBatchWindow : Window
    {
        public PointMatrixBatchWindow()
        {
            InitializeComponent();
            Loaded += async (s, e) => await LoadFiltersAsync();
        }

        private async Task LoadFiltersAsync()
        {
            // Each combo starts with a catch-all entry whose id is 0, and that entry is selected.
            // If the requests below fail or return nothing, BuildBody sends no filter for that
            // combo.
            CmbCategory.Items.Add(new IdName(0, "全部"));
            CmbLevel.Items.Add(new IdName(0, "全部"));
            CmbStore.Items.Add(new IdName(0, "全部"));
            CmbCategory.SelectedIndex = 0;
            CmbLevel.SelectedIndex = 0;
            CmbStore.SelectedIndex = 0;

            try
            {
                // The response may be a bare array or an object whose "data" property is an array.
                // Any other shape leaves only the catch-all entry. The three requests run one
                // after another inside a single try, so a failure in an earlier one skips the
                // later lists. Entries already added stay in place.
                var catResp = JToken.Parse(await ApiHelper.GetAsync("/api/categories", 10000));
                var catData = catResp as JArray
                    ?? (catResp as JObject)?["data"] as JArray;
                if (catData != null)
                    foreach (var c in catData)
                        CmbCategory.Items.Add(new IdName(
                            c["id"] == null ? 0 : c["id"].Value<int>(),
                            (c["name"])?.ToString() ?? ""));

                var levelResp = JToken.Parse(await ApiHelper.GetAsync("/api/member-categories", 10000));
                var levels = levelResp as JArray ?? (levelResp as JObject)?["data"] as JArray;
                if (levels != null)
                    foreach (var l in levels)
                        CmbLevel.Items.Add(new IdName(
                            l["id"] == null ? 0 : l["id"].Value<int>(),
                            (l["name"])?.ToString() ?? ""));

                var stResp = JToken.Parse(await ApiHelper.GetAsync("/api/stores", 10000));
                var stores = stResp as JArray ?? (stResp as JObject)?["data"] as JArray;
                if (stores != null)
                    foreach (var s in stores)
                        CmbStore.Items.Add(new IdName(
                            s["id"] == null ? 0 : s["id"].Value<int>(),
                            (s["name"])?.ToString() ?? ""));
            }
            catch (Exception ex)
            {
                // Load errors go into the preview text rather than a message box, so the window
                // stays usable with whatever entries were loaded.
                TxtPreview.Text = "筛选条件加载失败：" + ex.Message;
            }
        }

        private void Mode_Checked(object sender, RoutedEventArgs e)
        {
            // Checked can be raised while the XAML is still loading, before the panels are
            // assigned, so this guard skips that early call.
            if (PnlFixed == null || PnlRatio == null) return;
            bool ratio = RbRatio.IsChecked == true;
            PnlFixed.Visibility = ratio ? Visibility.Collapsed : Visibility.Visible;
            PnlRatio.Visibility = ratio ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>把界面填的构造成请求体。</summary>
        private JObject BuildBody()
        {
            var body = new JObject();
            string keyword = (TxtKeyword.Text ?? "").Trim();
            if (keyword.Length > 0) body["keyword"] = keyword;

            // Only one category, level and store can be picked. The category is sent as a single
            // value, but level and store are each wrapped in a one-element array, for example
            // "storeIds": [3].
            int categoryId = (CmbCategory.SelectedItem as IdName)?.Id ?? 0;
            if (categoryId > 0) body["categoryId"] = categoryId;

            int levelId = (CmbLevel.SelectedItem as IdName)?.Id ?? 0;
            if (levelId > 0) body["memberCategoryIds"] = new JArray(levelId);

            int storeId = (CmbStore.SelectedItem as IdName)?.Id ?? 0;
            if (storeId > 0) body["storeIds"] = new JArray(storeId);

            // Ratio mode ignores the earn and use fields entirely. An empty ratio parses as 0 and
            // fails the check below, so the ratio must be written in and be greater than 0.
            if (RbRatio.IsChecked == true)
            {
                double ratio;
                if (!TryNum(TxtRatio.Text, out ratio) || ratio <= 0)
                {
                    MessageBox.Show("比例方式的系数要填一个大于 0 的数", "提示",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return null;
                }
                body["mode"] = "ratio";
                body["earnRatio"] = ratio;
                return body;
            }

            // In fixed mode a blank field leaves its key out of the body, while 0 is accepted as a
            // real value. For example, earn "5" with use blank gives
            // {"mode":"fixed","earnValue":5} and no useValue.
            string earnText = (TxtEarn.Text ?? "").Trim();
            string useText = (TxtUse.Text ?? "").Trim();
            if (earnText.Length == 0 && useText.Length == 0)
            {
                MessageBox.Show("固定值方式：得积分、用积分至少填一项（另一项留空表示不改）", "提示",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return null;
            }
            body["mode"] = "fixed";
            if (earnText.Length > 0)
            {
                double earn;
                if (!TryNum(earnText, out earn) || earn < 0)
                {
                    MessageBox.Show("得积分要填一个不小于 0 的数", "提示",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return null;
                }
                body["earnValue"] = earn;
            }
            if (useText.Length > 0)
            {
                double use;
                if (!TryNum(useText, out use) || use < 0)
                {
                    MessageBox.Show("用积分要填一个不小于 0 的数", "提示",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return null;
                }
                body["useValue"] = use;
            }
            return body;
        }

        /// <summary>
        /// Disabling the button while the request is pending stops a second preview from starting.
        /// The finally block turns it back on whatever the outcome.
        /// </summary>
        private async void Preview_Click(object sender, RoutedEventArgs e)
        {
            var body = BuildBody();
            if (body == null) return;
            BtnPreview.IsEnabled = false;
            TxtPreview.Text = "正在预览…";
            try
            {
                var json = JObject.Parse(await ApiHelper.PostAsync("/api/product-point-matrix/batch-preview", body, 120000));
                // A missing "success" is treated the same as false, and the server's "error" text
                // is shown when present.
                if (json["success"] == null || !json["success"].Value<bool>())
                {
                    TxtPreview.Text = "";
                    MessageBox.Show((json["error"])?.ToString() ?? "预览失败", "提示",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // Counts missing from the response show as 0 rather than failing the parse.
                int products = json["productCount"] == null ? 0 : json["productCount"].Value<int>();
                int cells = json["cellCount"] == null ? 0 : json["cellCount"].Value<int>();
                int changes = json["changeCount"] == null ? 0 : json["changeCount"].Value<int>();
                TxtPreview.Text = "涉及商品 " + products + " 个，符合的格子 " + cells + " 个，其中 " + changes
                    + " 格会被改。确认无误后点「执行」。";
            }
            catch (Exception ex)
            {
                TxtPreview.Text = "";
                MessageBox.Show(ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { BtnPreview.IsEnabled = true; }
        }

        /// <summary>
        /// Run asks for confirmation, then adds the operator's name, which falls back from display
        /// name to username to an empty string. Only a successful response closes the window with
        /// DialogResult true. Failures leave it open with the filters unchanged.
        /// </summary>
        private async void Run_Click(object sender, RoutedEventArgs e)
        {
            var body = BuildBody();
            if (body == null) return;
            if (MessageBox.Show("按当前条件批量修改积分矩阵？执行后会生成一张调整单。", "确认",
                MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            body["operatorName"] = CurrentSession.DisplayName ?? CurrentSession.Username ?? "";

            BtnRun.IsEnabled = false;
            TxtPreview.Text = "正在执行，格子多时要等一会儿…";
            try
            {
                // This call gets a much longer timeout argument than the preview call.
                var json = JObject.Parse(await ApiHelper.PostAsync("/api/product-point-matrix/batch-set", body, 600000));
                if (json["success"] == null || !json["success"].Value<bool>())
                {
                    TxtPreview.Text = "";
                    MessageBox.Show((json["error"])?.ToString() ?? "批量设置失败", "提示",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                int updated = json["updatedCells"] == null ? 0 : json["updatedCells"].Value<int>();
                string documentNo = (json["documentNo"])?.ToString() ?? "";
                // An empty or missing documentNo is read as "nothing needed changing", and
                // updatedCells is then not shown.
                if (string.IsNullOrEmpty(documentNo))
                    MessageBox.Show("没有需要改的格子，数值本来就是设置的样子", "完成",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                else
                    MessageBox.Show("已改 " + updated + " 格，调整单 " + documentNo, "完成",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                TxtPreview.Text = "";
                MessageBox.Show(ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { BtnRun.IsEnabled = true; }
        }

        /// <summary>
        /// Closing here leaves DialogResult unset, unlike a successful run.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e) { Close(); }

        /// <summary>
        /// Empty or null text counts as a successful parse giving 0; ratio mode then rejects it
        /// through its "&gt; 0" check. Current culture is tried first, so "1,5" reads as 1.5 where
        /// comma is the decimal separator. That try uses NumberStyles.Float, so a dot is never read
        /// as a group separator; the invariant fallback also accepts group separators and
        /// currency symbols.
        /// </summary>
        private static bool TryNum(string text, out double value)
        {
            text = (text ?? "").Trim();
            if (text.Length == 0) { value = 0; return true; }
            return double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)
                || double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Pairs a server id with its display name. ToString returns the name, which is what the
        /// combo box shows, and BuildBody reads the id back from SelectedItem.
        /// </summary>
        private class IdName
        {
            public int Id { get; }
            public string Name { get; }
            public IdName(int id, string name) { Id = id; Name = name; }
            public override string ToString() { return Name; }
        }
    }
}
