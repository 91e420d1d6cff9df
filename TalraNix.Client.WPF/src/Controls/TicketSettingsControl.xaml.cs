/*
 * Edits how ticket payments are split between a platform receiver and member referrers. On the
 * first Loaded event it fetches the saved configuration, then fills the platform fields and the
 * referrer grid, which is bound to a single shared ObservableCollection. A keyword search fills a
 * combo box with members, and the selected member can be added to the grid as a row; rows can also
 * be removed. Both save buttons run one shared save. It validates the platform rate and each
 * referrer rate, posts the whole configuration, and then reloads it from the server so the screen
 * shows the stored values.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 票务中心 -> 系统设置：票务分账。
    ///   ① 平台分账接收方编码 + 比例
    ///   ② 推荐人提成：搜索并选中会员后逐个添加
    /// 平台比例和每位推荐人比例加起来最多 99%。
    /// </summary>
    public partial class TicketSettingsControl : UserControl
    {
        /// <summary>
        /// Binds the grid to the row collection before any load, so the later Clear and Add calls
        /// in LoadSplitConfig show up without rebinding.
        /// </summary>
        public TicketSettingsControl()
        {
            InitializeComponent();
            GridReferrers.ItemsSource = _referrerRows;
            Loaded += async (s, e) =>
            {
                // WPF raises Loaded again whenever the control re-enters the visual tree, for
                // example on tab switches. The flag limits the server fetch to the first time, so
                // unsaved edits are not wiped by a reload.
                if (_loadedOnce) return;
                _loadedOnce = true;
                await LoadSplitConfig();
            };
        }

        private bool _loadedOnce;
        /// <summary>
        /// Loading, adding, deleting and saving all work on this one instance. It must be changed
        /// in place, never replaced, or the grid would stop reflecting it.
        /// </summary>
        private readonly ObservableCollection<TicketReferrerRow> _referrerRows = new ObservableCollection<TicketReferrerRow>();

        /// <summary>票务分账设置页签：读服务端当前已保存的配置。</summary>
        private async Task LoadSplitConfig()
        {
            try
            {
                var json = await ApiHelper.GetAsync("/api/ticket/split-config", 10000);
                var obj = JObject.Parse(json);
                // A missing "success" counts as false, so the response is used only when success
                // is true and "data" is a JSON object.
                if (!(obj.Value<bool?>("success") ?? false) || !(obj["data"] is JObject data))
                {
                    LblSplitState.Text = "读取分账设置失败：" + obj.Value<string>("error");
                    return;
                }
                // A missing platform object falls back to an empty one, so the fields show "" and
                // "0". The "0.##" format trims trailing zeros and rounds to two places: 30 becomes
                // "30", 12.5 stays "12.5", 12.345 becomes "12.35".
                var platform = data["platform"] as JObject ?? new JObject();
                TxtSplitPlatformNo.Text = platform.Value<string>("receiverNo") ?? "";
                TxtSplitPlatformRate.Text = (platform.Value<decimal?>("rate") ?? 0).ToString("0.##");

                // Clearing first keeps the reload after a save from duplicating rows.
                _referrerRows.Clear();
                if (data["referrers"] is JArray refs)
                {
                    foreach (var t in refs)
                    {
                        // Non-object entries are skipped, and a missing memberId becomes 0.
                        if (!(t is JObject o)) continue;
                        _referrerRows.Add(new TicketReferrerRow
                        {
                            MemberId = o.Value<int?>("memberId") ?? 0,
                            MemberName = o.Value<string>("memberName") ?? "",
                            MemberPhone = o.Value<string>("memberPhone") ?? "",
                            ReceiverNo = o.Value<string>("receiverNo") ?? "",
                            RateText = (o.Value<decimal?>("rate") ?? 0).ToString("0.##"),
                            Remark = o.Value<string>("remark") ?? ""
                        });
                    }
                }
                LblSplitState.Text = _referrerRows.Count > 0
                    ? "已配置 " + _referrerRows.Count + " 位推荐人（在「推荐人」页签维护）"
                    : "还没有配置推荐人";
                LblSplitState.Foreground = Res("TextSecondary");
            }
            catch (Exception ex)
            {
                // Any request or parse exception lands here. The fields and rows keep whatever
                // they held before.
                LblSplitState.Text = "读取分账设置失败：" + ex.Message;
            }
        }

        private async void BtnSearchMember_Click(object sender, RoutedEventArgs e)
        {
            await SearchMembers();
        }

        private async void TxtMemberKeyword_KeyDown(object sender, KeyEventArgs e)
        {
            // Pressing Enter in the keyword box runs the same search as the button.
            if (e.Key == Key.Return) await SearchMembers();
        }

        /// <summary>按卡号/姓名/手机搜会员。</summary>
        private async Task SearchMembers()
        {
            var keyword = (TxtMemberKeyword.Text ?? "").Trim();
            // A blank or whitespace-only keyword is rejected before any request is made.
            if (keyword.Length == 0)
            {
                LblRefSearchState.Text = "先输入卡号/姓名/手机再搜索";
                LblRefSearchState.Foreground = Brushes.DarkOrange;
                return;
            }

            // The button is disabled so a second click cannot start an overlapping search. The
            // finally block re-enables it on every path.
            BtnSearchMember.IsEnabled = false;
            LblRefSearchState.Text = "搜索中…";
            LblRefSearchState.Foreground = Res("TextSecondary");
            try
            {
                // Escaping keeps spaces, "&" and similar characters from breaking the query
                // string. The response is parsed as a top-level JSON array.
                var json = await ApiHelper.GetAsync("/api/members?keyword=" + Uri.EscapeDataString(keyword), 10000);
                var arr = JArray.Parse(json);
                var list = new List<TicketMemberOption>();
                foreach (var t in arr)
                {
                    if (!(t is JObject o)) continue;
                    var id = o.Value<int?>("id") ?? 0;
                    // Entries with a missing or non-positive id are dropped, because the id drives
                    // the duplicate check and becomes the saved memberId.
                    if (id <= 0) continue;
                    list.Add(new TicketMemberOption
                    {
                        Id = id,
                        Name = o.Value<string>("name") ?? "",
                        Phone = o.Value<string>("phone") ?? ""
                    });
                }
                // Each search replaces the combo's item list. Preselecting the first hit lets the
                // user add it without picking.
                CboMemberResult.ItemsSource = list;
                if (list.Count > 0)
                {
                    CboMemberResult.SelectedIndex = 0;
                    LblRefSearchState.Text = "找到 " + list.Count + " 个会员，选中后点「添加到推荐人」";
                    LblRefSearchState.Foreground = Res("TextSecondary");
                }
                else
                {
                    LblRefSearchState.Text = "没有匹配的会员";
                    LblRefSearchState.Foreground = Res("TextSecondary");
                }
            }
            catch (Exception ex)
            {
                LblRefSearchState.Text = "会员搜索失败：" + ex.Message;
                LblRefSearchState.Foreground = Brushes.DarkOrange;
            }
            finally
            {
                BtnSearchMember.IsEnabled = true;
            }
        }

        private void BtnAddReferrer_Click(object sender, RoutedEventArgs e)
        {
            var m = CboMemberResult.SelectedItem as TicketMemberOption;
            if (m == null)
            {
                LblRefSearchState.Text = "先搜索并选中一个会员";
                LblRefSearchState.Foreground = Brushes.DarkOrange;
                return;
            }
            // Members are matched by MemberId only. If the member is already listed, nothing is
            // added.
            foreach (var r in _referrerRows)
            {
                if (r.MemberId == m.Id)
                {
                    LblRefSearchState.Text = "该会员已在推荐人列表里";
                    LblRefSearchState.Foreground = Brushes.DarkOrange;
                    return;
                }
            }
            // The new row starts with a blank receiver code and a rate of "0", which passes save
            // validation. Nothing reaches the server until a save.
            _referrerRows.Add(new TicketReferrerRow
            {
                MemberId = m.Id,
                MemberName = m.Name,
                MemberPhone = m.Phone,
                ReceiverNo = "",
                RateText = "0"
            });
            LblRefState.Text = "已添加，填完编码和比例后点「保存推荐人」";
            LblRefState.Foreground = Res("TextSecondary");
            LblRefSearchState.Text = "";
        }

        private void BtnDelReferrer_Click(object sender, RoutedEventArgs e)
        {
            var row = GridReferrers.SelectedItem as TicketReferrerRow;
            if (row == null)
            {
                LblRefState.Text = "先选中要删除的行";
                LblRefState.Foreground = Brushes.DarkOrange;
                return;
            }
            // The removal is local only; the server keeps the row until the next save.
            _referrerRows.Remove(row);
            LblRefState.Text = "已删除，点「保存推荐人」生效";
            LblRefState.Foreground = Res("TextSecondary");
        }

        private async void BtnSaveSplit_Click(object sender, RoutedEventArgs e)
        {
            // Both save buttons post the full platform and referrer configuration together. Only
            // the success message differs.
            await SaveSplitConfigAsync("分账设置已保存：之后新支付的票务订单按这套规则分账");
        }

        private async void BtnSaveRef_Click(object sender, RoutedEventArgs e)
        {
            await SaveSplitConfigAsync("推荐人已保存：之后新支付的票务订单按这套规则分账");
        }

        private async Task SaveSplitConfigAsync(string okText)
        {
            // Both buttons are disabled so the two sections cannot start saves that overlap.
            BtnSaveSplit.IsEnabled = false;
            BtnSaveRef.IsEnabled = false;
            LblSplitState.Text = "正在保存…";
            LblSplitState.Foreground = Res("TextSecondary");
            LblRefState.Text = "正在保存…";
            LblRefState.Foreground = Res("TextSecondary");
            try
            {
                // 先把正在编辑的行结掉，保证拿到最新的文本
                GridReferrers.CommitEdit(DataGridEditingUnit.Row, true);

                var platformNo = (TxtSplitPlatformNo.Text ?? "").Trim();
                // Text that cannot be parsed, such as "abc", becomes 0 instead of being rejected.
                // double.TryParse uses the current culture's number format.
                var platformRate = ParseDouble(TxtSplitPlatformRate.Text, 0);
                if (platformRate < 0 || platformRate > 99)
                {
                    LblSplitState.Text = "平台比例需在 0~99 之间";
                    LblSplitState.Foreground = Brushes.DarkOrange;
                    return;
                }
                // A rate without a receiver code is rejected, but a code with a zero rate is
                // allowed.
                if (platformNo.Length == 0 && platformRate > 0)
                {
                    LblSplitState.Text = "平台填了比例但没填分账接收方编码";
                    LblSplitState.Foreground = Brushes.DarkOrange;
                    return;
                }

                var refs = new JArray();
                // The first invalid row stops the whole save, and nothing is posted. Rows already
                // added to refs are discarded.
                foreach (var r in _referrerRows)
                {
                    var rate = ParseDouble(r.RateText, 0);
                    var no = (r.ReceiverNo ?? "").Trim();
                    if (rate < 0 || rate > 99)
                    {
                        LblRefState.Text = "推荐人「" + r.MemberDisplay + "」比例需在 0~99 之间";
                        LblRefState.Foreground = Brushes.DarkOrange;
                        return;
                    }
                    if (no.Length == 0 && rate > 0)
                    {
                        LblRefState.Text = "推荐人「" + r.MemberDisplay + "」填了比例但没填接收方编码";
                        LblRefState.Foreground = Brushes.DarkOrange;
                        return;
                    }
                    // The platform rate is checked against each referrer on its own, not against
                    // the referrers' total. With platform 60, referrers at 30 and 30 both pass (90
                    // each), while a single referrer at 40 fails (100).
                    if (platformRate + rate > 99)
                    {
                        LblRefState.Text = "平台 " + platformRate + "% + 推荐人「" + r.MemberDisplay + "」" + rate + "% 超过 99%，请调低比例";
                        LblRefState.Foreground = Brushes.DarkOrange;
                        return;
                    }
                    // Only the id, code, rate and remark are sent; the member's name and phone are
                    // display-only.
                    refs.Add(new JObject
                    {
                        ["memberId"] = r.MemberId,
                        ["receiverNo"] = no,
                        ["rate"] = rate,
                        ["remark"] = r.Remark ?? ""
                    });
                }

                var body = new JObject
                {
                    ["platformReceiverNo"] = platformNo,
                    ["platformRate"] = platformRate,
                    ["referrers"] = refs
                };
                var json = await ApiHelper.PostAsync("/api/ticket/split-config/save", body);
                var obj = JObject.Parse(json);
                // The error text prefers "error", then "message", and otherwise shows an empty
                // reason.
                if (!(obj.Value<bool?>("success") ?? false))
                {
                    var err = "保存失败：" + (obj.Value<string>("error") ?? obj.Value<string>("message") ?? "");
                    LblSplitState.Text = err;
                    LblSplitState.Foreground = Brushes.DarkOrange;
                    LblRefState.Text = err;
                    LblRefState.Foreground = Brushes.DarkOrange;
                    return;
                }
                // Reloading makes the fields and grid show what the server stored. The reload
                // rewrites LblSplitState, so the success text must be set after it.
                await LoadSplitConfig();
                LblSplitState.Text = okText;
                LblSplitState.Foreground = Res("Success");
                LblRefState.Text = okText;
                LblRefState.Foreground = Res("Success");
            }
            catch (Exception ex)
            {
                LblSplitState.Text = "保存失败：" + ex.Message;
                LblSplitState.Foreground = Brushes.DarkOrange;
                LblRefState.Text = "保存失败：" + ex.Message;
                LblRefState.Foreground = Brushes.DarkOrange;
            }
            finally
            {
                // A return from a validation failure inside try still runs this block, so the
                // buttons are never left disabled.
                BtnSaveSplit.IsEnabled = true;
                BtnSaveRef.IsEnabled = true;
            }
        }

        /// <summary>
        /// FindResource throws when the key is not found in the resource lookup chain. Returning
        /// null instead means the label's Foreground is set to null.
        /// </summary>
        private Brush Res(string key)
        {
            try { return (Brush)FindResource(key); }
            catch { return null; }
        }

        private static double ParseDouble(string text, double def = 0)
        {
            // A null or whitespace-only string trims to empty and yields the default.
            return double.TryParse((text ?? "").Trim(), out var v) ? v : def;
        }
    }
}
