/*
 * Edits the courier settings in three layers, each saved through its own service. First, the
 * server-wide interface config, which only accounts with `CanEditGlobal` may change. Second, the
 * sender profile for one store the account may place orders for. Third, the local label printer
 * settings. `LoadAsync` runs on `Loaded` and fills these in that order. It holds `_loading` set so
 * the store combo's selection handler does not reload a profile while the list is being built.
 * `BtnSave_Click` saves the layers in the same order and stops at the first server failure, so
 * later layers stay unsaved. `_cfg` is shared between load and save: it decides whether the global
 * section is sent, and it supplies the courier company, which the form can't change.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Controls;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Dialogs
{
    public partial class ExpressConfigDialog : Window
    {
        /// <summary>
        /// Stays null if loading fails, and then save skips the global config entirely.
        /// </summary>
        private ExpressConfig _cfg;
        private bool _loading;
        private List<StoreListItem> _stores = new List<StoreListItem>();

        public ExpressConfigDialog()
        {
            InitializeComponent();
            Loaded += async (s, e) => await LoadAsync();
        }

        private async System.Threading.Tasks.Task LoadAsync()
        {
            _loading = true;
            try
            {
                _cfg = await ExpressClient.GetConfigAsync();
                LblStat.Text = _cfg.CanEditGlobal
                    ? "当前账号为管理员，可修改接口配置。密钥只保存在服务端，读取时只回显是否已配置与后 4 位。"
                    : "当前账号不是管理员，接口配置只读；可维护自己有开单权限的门店寄件人。";
                ChkEnabled.IsChecked = _cfg.Enabled;
                ChkMockFail.IsChecked = _cfg.MockFail;
                CmbProvider.SelectedValue = _cfg.Provider;
                // A missing `SendBy` shows as "0", the same default save uses.
                CmbSendBy.SelectedValue = _cfg.SendBy ?? "0";
                TxtCustomerCode.Text = _cfg.CustomerCode;
                TxtTemplateId.Text = _cfg.TemplateId;
                TxtPaperWidth.Text = _cfg.PaperWidthMm.ToString();
                TxtPaperHeight.Text = _cfg.PaperHeightMm.ToString();
                TxtCompany.Text = CompanyName(_cfg.ExpressCompany) + "（" + _cfg.ExpressCompany + "）";
                // The key is never sent back to the client. The box starts empty and the tooltip
                // only reports whether a key exists and its last four characters.
                PwdApiKey.Password = "";
                PwdApiKey.ToolTip = _cfg.ApiKeyConfigured
                    ? "已配置（后 4 位 " + _cfg.ApiKeyTail + "）；留空保存表示不改动原密钥。"
                    : "尚未配置密钥；留空保存表示不改动原密钥。";

                // For non-admins these controls still show the loaded values, and the paper size
                // boxes are still read when the local print settings are saved.
                bool can = _cfg.CanEditGlobal;
                ChkEnabled.IsEnabled = can;
                ChkMockFail.IsEnabled = can;
                CmbProvider.IsEnabled = can;
                CmbSendBy.IsEnabled = can;
                TxtCustomerCode.IsEnabled = can;
                TxtTemplateId.IsEnabled = can;
                PwdApiKey.IsEnabled = can;
                TxtPaperWidth.IsEnabled = can;
                TxtPaperHeight.IsEnabled = can;

                // Awaited while `_loading` is still true, so selecting the first store below does
                // not fire a second profile load through `CmbStore_SelectionChanged`.
                await LoadStoresAsync();

                var label = ExpressLabelPrintConfig.Load();
                var printers = ExpressLabelPrintService.EnumeratePrinters();
                CmbPrinter.ItemsSource = printers;
                // The printer is set by text rather than by selection, and save reads
                // `CmbPrinter.Text` back.
                CmbPrinter.Text = label.PrinterName;
                TxtCopies.Text = label.Copies.ToString();
            }
            catch (Exception ex)
            {
                ModernMessageBox.Show("读取快递设置失败：" + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error, this);
            }
            finally
            {
                _loading = false;
            }
        }

        private async System.Threading.Tasks.Task LoadStoresAsync()
        {
            try
            {
                // Only stores the account holds order permission for are kept, with a 10-second
                // request timeout.
                JArray items = StorePermissionHelper.ParseAndFilter(await ApiHelper.GetAsync("/api/stores?scope=order", 10000), "order", false);
                _stores.Clear();
                foreach (JToken s in items)
                {
                    int id = ApiHelper.SafeGetInt(s["id"], 0);
                    // Entries with a missing, unparsable or non-positive id are dropped.
                    if (id <= 0) continue;
                    _stores.Add(new StoreListItem { Id = id, Name = s["name"]?.ToString() ?? "" });
                }
                // With no usable store, the combo is disabled and left empty, so save skips the
                // sender profile. Any exception in this method leads to the same state, because it
                // is swallowed.
                if (_stores.Count == 0)
                {
                    LblStat.Text += "　当前账号没有可开单门店，门店寄件人默认暂不可维护。";
                    CmbStore.IsEnabled = false;
                    return;
                }
                CmbStore.ItemsSource = _stores;
                CmbStore.DisplayMemberPath = "Name";
                CmbStore.SelectedIndex = 0;
                // The first store's profile is loaded directly, because the selection handler is
                // muted while `_loading` is set.
                await LoadStoreProfileAsync(_stores[0].Id);
            }
            catch { }
        }

        private async void CmbStore_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // This ignores selection changes made during the initial load. It also returns when
            // the selection is cleared to -1 after a failed profile load.
            if (_loading) return;
            StoreListItem store = CmbStore.SelectedItem as StoreListItem;
            if (store == null) return;
            await LoadStoreProfileAsync(store.Id);
        }

        private async System.Threading.Tasks.Task LoadStoreProfileAsync(int storeId)
        {
            try
            {
                JObject profile = await ExpressClient.GetStoreProfileAsync(storeId);
                TxtSenderName.Text = profile["senderName"]?.ToString() ?? "";
                TxtSenderPhone.Text = profile["senderPhone"]?.ToString() ?? "";
                TxtSenderAddress.Text = profile["senderAddress"]?.ToString() ?? "";
                // The weight is shown with at most two decimals, for example 1.256 becomes "1.26"
                // and 2 becomes "2". A missing weight shows as "0".
                TxtDefaultWeight.Text = ApiHelper.SafeGetDouble(profile["defaultWeight"], 0).ToString("0.##");
                TxtDefaultService.Text = profile["defaultServiceType"]?.ToString() ?? "";
            }
            catch (Exception ex)
            {
                TxtSenderName.Text = "";
                TxtSenderPhone.Text = "";
                TxtSenderAddress.Text = "";
                TxtDefaultWeight.Text = "";
                TxtDefaultService.Text = "";
                // With no store selected, save skips the sender profile.
                CmbStore.SelectedIndex = -1;
                ModernMessageBox.Show("读取门店寄件人失败：" + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error, this);
            }
        }

        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Non-admins skip straight to the store profile. Any password typed is then never
                // sent.
                if (_cfg != null && _cfg.CanEditGlobal)
                {
                    ExpressConfig save = new ExpressConfig
                    {
                        Enabled = ChkEnabled.IsChecked == true,
                        Provider = CmbProvider.SelectedValue?.ToString() ?? "mock",
                        ExpressCompany = _cfg.ExpressCompany,
                        CustomerCode = (TxtCustomerCode.Text ?? "").Trim(),
                        TemplateId = (TxtTemplateId.Text ?? "").Trim(),
                        PaperWidthMm = ParseInt(TxtPaperWidth.Text, 100),
                        PaperHeightMm = ParseInt(TxtPaperHeight.Text, 180),
                        SendBy = CmbSendBy.SelectedValue?.ToString() ?? "0",
                        MockFail = ChkMockFail.IsChecked == true
                    };
                    // The password box is sent as typed, so an empty box is sent as an empty
                    // string.
                    ExpressResult saveResult = await ExpressClient.SaveConfigAsync(save, PwdApiKey.Password ?? "");
                    if (!saveResult.Ok)
                    {
                        ModernMessageBox.Show("保存接口配置失败：" + saveResult.Error, "错误", ModernMessageBox.MsgBoxType.Error, this);
                        return;
                    }
                    // The server's returned config replaces the local copy, so a second save
                    // builds on what the server accepted.
                    _cfg = saveResult.Config;
                }

                StoreListItem store = CmbStore.SelectedItem as StoreListItem;
                // The sender profile is saved only for the store currently selected; if none is
                // selected, this step is skipped silently.
                if (store != null)
                {
                    JObject body = new JObject
                    {
                        ["storeId"] = store.Id,
                        ["senderName"] = (TxtSenderName.Text ?? "").Trim(),
                        ["senderPhone"] = (TxtSenderPhone.Text ?? "").Trim(),
                        ["senderAddress"] = (TxtSenderAddress.Text ?? "").Trim(),
                        ["defaultWeight"] = ParseDouble(TxtDefaultWeight.Text),
                        ["defaultServiceType"] = (TxtDefaultService.Text ?? "").Trim(),
                        ["operatorName"] = CurrentSession.DisplayName ?? ""
                    };
                    ExpressResult profileResult = await ExpressClient.SaveStoreProfileAsync(body);
                    if (!profileResult.Ok)
                    {
                        ModernMessageBox.Show("保存门店寄件人失败：" + profileResult.Error, "错误", ModernMessageBox.MsgBoxType.Error, this);
                        return;
                    }
                }

                // The local printer settings are saved for every account, even non-admins, but
                // only after both server saves have succeeded. Copies fall back to 1, and paper
                // size uses the same parsing and defaults as the global config.
                new ExpressLabelPrintConfig
                {
                    PrinterName = (CmbPrinter.Text ?? "").Trim(),
                    Copies = ParseInt(TxtCopies.Text, 1),
                    PaperWidthMm = ParseInt(TxtPaperWidth.Text, 100),
                    PaperHeightMm = ParseInt(TxtPaperHeight.Text, 180)
                }.Save();

                ModernMessageBox.Show("快递设置已保存", "成功", ModernMessageBox.MsgBoxType.Success, this);
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                ModernMessageBox.Show("保存失败：" + ex.Message, "错误", ModernMessageBox.MsgBoxType.Error, this);
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private static int ParseInt(string text, int def)
        {
            int value;
            // Returns the default for blank, non-numeric, zero or negative text, so "0" gives the
            // default and " 80 " gives 80.
            return int.TryParse((text ?? "").Trim(), out value) && value > 0 ? value : def;
        }

        private static double ParseDouble(string text)
        {
            double value;
            // Unparsable or negative input becomes 0, so "-1.5" saves as 0.
            return double.TryParse((text ?? "").Trim(), out value) && value >= 0 ? value : 0;
        }

        private static string CompanyName(string code)
        {
            // The code is matched case-insensitively, so "sf" is recognised like "SF". An unknown
            // code is returned as given, and null becomes an empty string.
            switch ((code ?? "").ToUpperInvariant())
            {
                case "STO": return "申通快递";
                case "SF": return "顺丰速运";
                case "YTO": return "圆通速递";
                case "ZTO": return "中通快递";
                case "YDA": return "韵达速递";
                default: return code ?? "";
            }
        }
    }
}
