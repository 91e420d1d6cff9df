/*
 * Reads and writes the point mall settings: an enabled flag, an optional date window, a daily
 * HH:mm time window and a notice. LoadAsync runs on the first Loaded event and on the reload
 * button, and fills the controls from the server's data object along with a status line about the
 * zone id. BtnSave_Click checks the inputs locally and posts them. It then refills the controls
 * from the data the server echoes back. IsHm and ParseDate are the shared text checks behind these
 * two paths.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 积分商城 → 营销设置：给小程序"积分商城"入口管日期窗口与每日兑换时间段。
    /// 对应服务端的 /api/mp-admin/point-mall/settings[/save]。
    /// </summary>
    public partial class PointMallSettingsControl : UserControl
    {
        private bool _ready;
        /// <summary>
        /// True while a load is in flight; further reload clicks are ignored until the finally
        /// block clears it.
        /// </summary>
        private bool _loading;

        public PointMallSettingsControl()
        {
            InitializeComponent();
            Loaded += async (s, e) =>
            {
                if (_ready) return;
                _ready = true;
                await LoadAsync();
            };
        }

        private async Task LoadAsync()
        {
            if (_loading) return;
            _loading = true;
            LblStatus.Text = "加载中…";
            try
            {
                var json = await ApiHelper.GetAsync("/api/mp-admin/point-mall/settings", 10000);
                var resp = JObject.Parse(json ?? "{}");
                // On failure only the status label changes, and the controls keep whatever they
                // showed before.
                if (resp.Value<bool?>("success") != true)
                {
                    LblStatus.Text = resp.Value<string>("error") ?? "加载失败";
                    return;
                }
                // A missing data object falls back to defaults: unchecked, no dates, 00:00 to
                // 23:59 and an empty notice.
                var d = resp["data"] as JObject ?? new JObject();
                // Only an exact 1 counts as enabled; a missing or other value leaves it unchecked.
                ChkEnabled.IsChecked = d.Value<int?>("enabled") == 1;
                DpDateStart.SelectedDate = ParseDate(d.Value<string>("dateStart"));
                DpDateEnd.SelectedDate = ParseDate(d.Value<string>("dateEnd"));
                TxtStart.Text = d.Value<string>("timeStart") ?? "00:00";
                TxtEnd.Text = d.Value<string>("timeEnd") ?? "23:59";
                TxtNotice.Text = d.Value<string>("notice") ?? "";
                // A zone id above 0 means the zone exists; 0 or a missing value gives the
                // not-ready message.
                var zid = d.Value<int?>("zoneId") ?? 0;
                LblStatus.Text = zid > 0
                    ? "积分商城专区已就绪（专区 id " + zid + "）"
                    : "积分商城专区还没建好，重启一次服务端会自动补建";
            }
            catch (Exception ex)
            {
                LblStatus.Text = "加载失败：" + ex.Message;
            }
            finally
            {
                _loading = false;
            }
        }

        private async void BtnReload_Click(object sender, RoutedEventArgs e)
        {
            await LoadAsync();
        }

        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // 提交前校验：时间必须是 HH:mm；开始和结束不能一样。
            var start = (TxtStart.Text ?? "").Trim();
            var end = (TxtEnd.Text ?? "").Trim();
            // Each failed check shows a message and returns before any request. Only equal times
            // are rejected, so a window such as 22:00 to 08:00 passes.
            if (!IsHm(start) || !IsHm(end))
            {
                MessageBox.Show("兑换时间段要按 HH:mm 填，例如 08:00 至 22:00", "提示");
                return;
            }
            if (start == end)
            {
                MessageBox.Show("开始时间和结束时间不能一样", "提示");
                return;
            }
            // An unset picker is sent as an empty string rather than omitted.
            var ds = DpDateStart.SelectedDate?.ToString("yyyy-MM-dd") ?? "";
            var de = DpDateEnd.SelectedDate?.ToString("yyyy-MM-dd") ?? "";
            // Zero-padded yyyy-MM-dd strings sort in date order, so an ordinal compare matches
            // date order. The check is skipped when either date is empty.
            if (ds.Length > 0 && de.Length > 0 && string.CompareOrdinal(ds, de) > 0)
            {
                MessageBox.Show("兑换开始日期不能晚于结束日期", "提示");
                return;
            }
            // Enabled is sent as 1 or 0, the same form LoadAsync reads back.
            var body = new JObject
            {
                ["enabled"] = ChkEnabled.IsChecked == true ? 1 : 0,
                ["dateStart"] = ds,
                ["dateEnd"] = de,
                ["timeStart"] = start,
                ["timeEnd"] = end,
                ["notice"] = (TxtNotice.Text ?? "").Trim()
            };
            try
            {
                LblStatus.Text = "保存中…";
                var json = await ApiHelper.PostAsync("/api/mp-admin/point-mall/settings/save", body);
                var resp = JObject.Parse(json ?? "{}");
                if (resp.Value<bool?>("success") != true)
                {
                    LblStatus.Text = resp.Value<string>("error") ?? "保存失败";
                    MessageBox.Show(resp.Value<string>("error") ?? "保存失败", "提示");
                    return;
                }
                // 用服务端回传值刷新一遍
                var d = resp["data"] as JObject;
                // Without a data object in the reply, the controls keep the user's input. The
                // notice is never refreshed from the reply.
                if (d != null)
                {
                    ChkEnabled.IsChecked = d.Value<int?>("enabled") == 1;
                    DpDateStart.SelectedDate = ParseDate(d.Value<string>("dateStart"));
                    DpDateEnd.SelectedDate = ParseDate(d.Value<string>("dateEnd"));
                    TxtStart.Text = d.Value<string>("timeStart") ?? start;
                    TxtEnd.Text = d.Value<string>("timeEnd") ?? end;
                }
                LblStatus.Text = "已保存 " + DateTime.Now.ToString("HH:mm:ss")
                    + (ChkEnabled.IsChecked == true ? "；小程序积分商城已开启" : "；小程序积分商城已关闭");
            }
            catch (Exception ex)
            {
                LblStatus.Text = "保存失败：" + ex.Message;
                MessageBox.Show("保存失败：" + ex.Message, "提示");
            }
        }

        /// <summary>
        /// Requires exactly one colon, with both sides integers in range: 8:05 passes, but 24:00
        /// and 08:00:00 fail.
        /// </summary>
        private static bool IsHm(string s)
        {
            var parts = (s ?? "").Split(':');
            if (parts.Length != 2) return false;
            int h, m;
            return int.TryParse(parts[0], out h) && int.TryParse(parts[1], out m)
                && h >= 0 && h <= 23 && m >= 0 && m <= 59;
        }

        /// <summary>
        /// Blank or unparseable text gives null, which clears the date picker. Parsing uses the
        /// current culture's DateTime.TryParse rules.
        /// </summary>
        private static DateTime? ParseDate(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            DateTime d;
            if (!DateTime.TryParse(s, out d)) return null;
            return d;
        }
    }
}
