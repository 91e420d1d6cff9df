/*
 * Keeps the process-wide offline state in static members and raises Changed only when that state
 * actually flips. It also reports whether offline mode may start automatically and which payment
 * codes are restricted offline. Enter overwrites Manual and Reason even when the client is already
 * offline.
 */
using System;

namespace TalraNix.Client.WPF.Services
{
    public static class OfflineMode
    {
        private static bool _isOffline = false;

        public static bool IsOffline => _isOffline;
        public static bool Manual { get; private set; }
        public static string Reason { get; private set; } = "";

        public static event Action<bool> Changed;

        public static void Enter(string reason) => Enter(reason, false);

        public static void Enter(string reason, bool manual)
        {
            var was = _isOffline;
            _isOffline = true;
            Manual = manual;
            Reason = reason ?? "";
            if (!was)
            {
                // Handler exceptions are swallowed, so a failing subscriber cannot undo or
                // interrupt the state change already applied above.
                try { Changed?.Invoke(true); } catch { }
            }
        }

        public static void Exit()
        {
            // Exiting while online does nothing, so Changed(false) fires only on a real
            // transition.
            if (!_isOffline) return;
            _isOffline = false;
            Manual = false;
            Reason = "";
            try { Changed?.Invoke(false); } catch { }
        }

        public static bool CanAutoEnter()
        {
            string why;
            return TryCanAutoEnter(out why);
        }

        public static bool TryCanAutoEnter(out string reason)
        {
            reason = "";
            // Checks run in order and the first failure sets reason, and an exception from any
            // offline component becomes a reason instead of propagating.
            try
            {
                if (_isOffline) { reason = "已是离线模式"; return false; }
                if (!ClientInstallMode.IsCashierOnly)
                { reason = "本机安装方式不是纯收银，不能用离线收银"; return false; }
                if (!OfflineSyncService.HasOfflineData)
                { reason = "本机没有离线数据包（尚未同步成功）"; return false; }
                if (!OfflineStore.HasAnyAccount())
                { reason = "本机没有离线账号"; return false; }
                return true;
            }
            catch (Exception ex)
            {
                reason = "离线组件不可用：" + (ex.Message ?? ex.GetType().Name);
                return false;
            }
        }

        public static bool IsPayMethodBlockedOffline(string code)
        {
            if (string.IsNullOrEmpty(code)) return false;
            // Codes are trimmed and lower-cased before comparison, so " Points " counts as points.
            var c = code.Trim().ToLower();
            if (c == "balance" || c == "special_balance" || c == "points")
                return true;
            return false;
        }

        public static bool IsPayMethodRegistrationOnly(string code)
        {
            if (string.IsNullOrEmpty(code)) return false;
            switch (code.Trim().ToLower())
            {
                case "cash":
                case "scan":
                    return false;
                case "wechat":
                case "alipay":
                case "bank":
                case "card":
                    return true;
                // Any unlisted code counts as registration-only, so only cash and scan return
                // false.
                default:
                    return true;
            }
        }
    }
}
