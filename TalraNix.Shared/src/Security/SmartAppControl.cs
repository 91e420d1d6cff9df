/*
 * Reports the Smart App Control state from an HKLM policy value, mapping 0, 1 and 2 to Off,
 * Enforced and Evaluation. A missing, unreadable or out-of-range value maps to Unknown. An
 * environment variable can override the registry read for testing, and IsEnforced together with
 * DisableGuide let callers detect the enforced state and show setup steps.
 */
using System;
using Microsoft.Win32;

namespace TalraNix.Shared.Security
{
    /// <summary>
    /// Smart App Control（智能应用控制）检测。
    /// 注册表位置：HKLM\SYSTEM\CurrentControlSet\Control\CI\Policy\VerifiedAndReputablePolicyState
    /// 0 = Off, 1 = On, 2 = Evaluation（试运行）
    /// </summary>
    public static class SmartAppControl
    {
        private const string PolicyKeyPath = @"SYSTEM\CurrentControlSet\Control\CI\Policy";
        private const string PolicyValueName = "VerifiedAndReputablePolicyState";

        public enum SacState
        {
            Unknown = -1,
            Off = 0,
            Enforced = 1,
            Evaluation = 2
        }

        public static SacState GetState()
        {
            // 测试钩子：允许用环境变量模拟三种状态
            // WELVILIO_SAC_STATE = 0/1/2，设置后跳过真实注册表读取
            string forced = Environment.GetEnvironmentVariable("WELVILIO_SAC_STATE");
            int forcedVal;
            // Only "0", "1" or "2" (surrounding whitespace trimmed) take effect. Any other value
            // falls through to the real registry read.
            if (!string.IsNullOrEmpty(forced)
                && int.TryParse(forced.Trim(), out forcedVal)
                && forcedVal >= 0 && forcedVal <= 2)
            {
                return (SacState)forcedVal;
            }

            try
            {
                // The key is opened read-only. A missing key or value returns Unknown rather than
                // raising an error.
                using (var key = Registry.LocalMachine.OpenSubKey(PolicyKeyPath, false))
                {
                    if (key == null) return SacState.Unknown;
                    var v = key.GetValue(PolicyValueName);
                    if (v == null) return SacState.Unknown;
                    int iv;
                    // A DWORD value comes back as int. Any other type is converted to text and
                    // parsed, returning Unknown if it is not an integer.
                    if (v is int) iv = (int)v;
                    else if (!int.TryParse(System.Convert.ToString(v), out iv)) return SacState.Unknown;
                    if (iv < 0 || iv > 2) return SacState.Unknown;
                    return (SacState)iv;
                }
            }
            catch
            {
                // Any exception during the read, such as denied registry access, becomes Unknown.
                return SacState.Unknown;
            }
        }

        /// <summary>是否功能生效中（必须关闭或替补）</summary>
        public static bool IsEnforced => GetState() == SacState.Enforced;

        /// <summary>关闭说明（设置指引）</summary>
        public const string DisableGuide =
            "1. 打开「Windows 安全中心」\r\n" +
            "2. 点「应用和浏览器控制」\r\n" +
            "3. 点「智能应用控制」\r\n" +
            "4. 选择「关闭」，按提示重启电脑\r\n" +
            "5. 重启后再打开本程序升级";
    }
}
