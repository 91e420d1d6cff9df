using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Themes;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client
{
    /// <summary>
    /// Static, so there is one session per process. Nothing here synchronizes access, and the
    /// values persist until code overwrites them.
    /// </summary>
    public static class CurrentSession
    {
        public static string Username { get; set; } = "admin";
        public static string DisplayName { get; set; } = "管理员";
        public static string Role { get; set; } = "admin";
        public static int UserId { get; set; }
        public static string SessionId { get; set; } = "";
        public static int StoreId { get; set; }                   // 当前门店
        public static string StoreName { get; set; } = "";        // 当前门店名
        /// <summary>
        /// These store-id lists start empty rather than null.
        /// </summary>
        public static List<int> AllowedStoreIds { get; set; } = new List<int>(); // 全部可选门店
        public static List<int> ViewStoreIds { get; set; } = new List<int>();    // 可看数据的门店
        public static List<int> OrderStoreIds { get; set; } = new List<int>();   // 可做订单的门店
        public static string StorePhone { get; set; } = "";       // 当前门店电话
        public static bool IsTrial { get; set; } = false;
        public static string TrialExpiresAt { get; set; } = "";
        public static int TrialRemainingDays { get; set; } = 0;
        public static string CustomerId { get; set; } = "";
    }

    /// <summary>
    /// 启动顺序：主题 → 授权状态（未激活则激活窗口）→ 登录（模态）→ 主窗口。
    /// 退出登录 / 会话失效走 ReturnToLogin：关主窗口后重新登录。只由 Shutdown() 退出程序。
    /// </summary>
    public partial class App : Application
    {
        private MainWindow _main;
        private bool _licensed;
        private bool _rechecking;

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // 品牌外观（logo / 图标）随程序落到 brand 目录
            try { TalraNix.Shared.Brand.BrandVisualSync.SyncBundledToBrandDir(AppDomain.CurrentDomain.BaseDirectory, typeof(App).Assembly); } catch { }
            ThemeManager.Apply(ThemeManager.IsDark);
            // 表格：先挂列宽自动调整，再挂列设置 / 导出CSV / 列宽保存（其 Loaded 在后，保存的列宽盖过自动宽）；
            // TableExportService.Register 同时读入并同步页面布局（PageLayoutStore）
            TalraNix.Client.WPF.Helpers.TableAutoFit.Register();
            TableExportService.Register();

            // 授权：服务端明确未激活时必须激活；连不上服务端时先进登录（离线收银），登录成功后再查
            var licensed = await CheckLicenseAsync(true);
            if (licensed == false) { Shutdown(); return; }
            _licensed = licensed == true;
            // 离线登录进来的主窗口：回到在线时补查授权
            OfflineMode.Changed += off => { if (!off && !_licensed && _main != null) Dispatcher.BeginInvoke(new Action(RecheckLicenseOnline)); };
            ShowLoginThenMain();
        }

        /// <summary>
        /// 读 /api/license/status，填 CurrentSession 的试用信息；未激活时弹激活窗口。
        /// 返回 true=已授权，false=未激活且未完成激活，null=服务端不可达（仅 allowUnreachable 时；否则同样弹激活窗口）。
        /// </summary>
        private static async Task<bool?> CheckLicenseAsync(bool allowUnreachable)
        {
            JObject j = null;
            try { j = JObject.Parse(await ApiHelper.GetAsync("/api/license/status", 5000)); }
            catch { if (allowUnreachable) return null; }
            if (j?["success"]?.Value<bool>() == true)
            {
                CurrentSession.IsTrial = j["isTrial"]?.Value<bool>() == true;
                CurrentSession.TrialRemainingDays = j["trialRemainingDays"] != null ? j["trialRemainingDays"].Value<int>() : 0;
                CurrentSession.TrialExpiresAt = j["trialExpiresAt"]?.ToString() ?? "";
                if (j["activated"]?.Value<bool>() == true) return true;
            }

            var act = new ActivationWindow();
            return act.ShowDialog() == true && act.Activated;
        }

        private async void ShowLoginThenMain()
        {
            var login = new LoginWindow();
            if (login.ShowDialog() != true) { Shutdown(); return; }

            // 启动时服务端不可达：在线登录成功后补查授权，查不到同样不放行（离线登录无从查询）
            if (!_licensed && !OfflineMode.IsOffline)
            {
                if (await CheckLicenseAsync(false) != true) { Shutdown(); return; }
                _licensed = true;
            }

            _main = new MainWindow(login.LoggedInUser, login.LoggedInRole);
            MainWindow = _main;
            // 不是退出登录而关掉主窗口（Alt+F4、任务栏、升级程序请求关闭）即退出程序
            _main.Closed += (s, e) => { if (ReferenceEquals(_main, s)) Shutdown(); };
            _main.Show();
        }

        /// <summary>离线登录的会话回到在线：补查授权，未激活且未完成激活即退出。</summary>
        private async void RecheckLicenseOnline()
        {
            if (_licensed || _rechecking || _main == null) return;
            _rechecking = true;
            try
            {
                var ok = await CheckLicenseAsync(true);
                if (ok == false) { Shutdown(); return; }
                _licensed = ok == true;
            }
            finally { _rechecking = false; }
        }

        /// <summary>退出登录 / 会话失效：关闭主窗口（有未保存标签时用户可取消），再回到登录。</summary>
        public void ReturnToLogin()
        {
            var old = _main;
            if (old == null) return;
            bool closed = false;
            old.Closed += (s, e) => closed = true;
            _main = null;
            old.Close();
            if (!closed) { _main = old; return; }
            MainWindow = null;
            Dispatcher.BeginInvoke(new Action(() => ShowLoginThenMain()));
        }
    }
}
