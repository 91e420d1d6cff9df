/*
 * Keeps a process-wide, case-insensitive set of granted keys, either bare menu keys or
 * "menuKey:op" pairs, and answers permission queries against it. SetGranted swaps in a whole new
 * set; null means no restriction, so CanSee and CanOp allow everything. Every read and write takes
 * the same lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalraNix.Client.WPF.Services
{
    /// <summary>
    /// 菜单操作权限白名单。
    /// 无限制时 IsUnrestricted == true；有限制时仅白名单中的键放行。
    /// </summary>
    public static class MenuOperationPermission
    {
        private static HashSet<string> _granted;
        private static readonly object _lock = new object();

        /// <summary>
        /// 设置已授权的键集合（不区分大小写）。
        /// 传 null 表示不做限制。
        /// </summary>
        public static void SetGranted(IEnumerable<string> keys)
        {
            lock (_lock)
            {
                // A fresh set replaces the old one, so readers see either the old or the new set
                // in full; keys that differ only in case collapse into one.
                _granted = keys == null
                    ? null
                    : new HashSet<string>(keys, StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>true = 无任何菜单权限配置，放行全部操作</summary>
        public static bool IsUnrestricted
        {
            get { lock (_lock) { return _granted == null; } }
        }

        /// <summary>menuKey 下是否有任一已授权操作（用于存在性判断）</summary>
        public static bool IsRestricted(string menuKey)
        {
            if (string.IsNullOrEmpty(menuKey)) return false;
            lock (_lock)
            {
                if (_granted == null) return false;
                string prefix = menuKey + ":";
                // The prefix includes the colon, so with {"Orders:Edit"} the key "Orders" counts
                // but "Order" does not.
                return _granted.Any(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>业务菜单是否可见（存在 key）</summary>
        public static bool CanSee(string menuKey)
        {
            if (string.IsNullOrEmpty(menuKey)) return false;
            lock (_lock)
            {
                if (_granted == null) return true;
                // Needs the bare key itself; "Orders:Edit" alone does not make "Orders" visible.
                return _granted.Contains(menuKey);
            }
        }

        /// <summary>
        /// 判断是否允许执行操作。
        /// 含 menuKey:__none 时禁止该菜单下全部操作，否则需存在 menuKey:op。
        /// </summary>
        public static bool CanOp(string menuKey, string op)
        {
            if (string.IsNullOrEmpty(menuKey) || string.IsNullOrEmpty(op)) return true;
            lock (_lock)
            {
                if (_granted == null) return true;
                // A menu with no "menuKey:" entries allows every op.
                if (!IsRestrictedCore(menuKey)) return true;
                // With {"Orders:__none","Orders:Edit"}, CanOp("Orders","Edit") is false.
                if (_granted.Contains(menuKey + ":__none")) return false;
                return _granted.Contains(menuKey + ":" + op);
            }
        }

        /// <summary>
        /// Called only from CanOp, while _lock is held and after the null check.
        /// </summary>
        private static bool IsRestrictedCore(string menuKey)
        {
            string prefix = menuKey + ":";
            return _granted.Any(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        }
    }
}
