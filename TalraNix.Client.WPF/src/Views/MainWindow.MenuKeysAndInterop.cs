/*
 * Holds MainWindow's static lookup tables and the Win32 structures used when maximizing the window
 * with the taskbar in mind. MenuKeyAliases lets several menu keys share one permission key. For
 * example, mp_jzbj_orders, mp_recycle_orders and mp_laundry_orders all resolve to
 * mp_service_orders, so one grant can cover all three. The interop types use sequential layout so
 * they match the native structures field for field.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using TalraNix.Client.WPF.Services;
using TalraNix.Shared.Models;
using WpfCursors = System.Windows.Input.Cursors;

namespace TalraNix.Client.WPF.Views
{
    public partial class MainWindow : Window
    {
        // 模块菜单原生权限：菜单键 = 权限键 或 别名集合有交集即解禁
        private static readonly Dictionary<string, string[]> MenuKeyAliases = new Dictionary<string, string[]>
        {
            ["mp_jzbj_orders"] = new[] { "mp_service_orders" },
            ["mp_recycle_orders"] = new[] { "mp_service_orders" },
            ["mp_laundry_orders"] = new[] { "mp_service_orders" },
            ["member_recharge_rule"] = new[] { "balance_adjustment" },
            ["system_info"] = new[] { "system_setting" },
            ["cloud_status"] = new[] { "system_setting" },
            ["express_config"] = new[] { "document_setting" },
            ["yeepay_config"] = new[] { "payment_methods" },
            ["scanpay_config"] = new[] { "payment_methods" },
            ["expiry_register"] = new[] { "expiry_report" },
            ["expiry_flow"] = new[] { "expiry_report" },
            ["mp_member_settings"] = new[] { "miniprogram_settings" },
            ["receipt_printer"] = new[] { "peripheral_config" },
            ["scale_config"] = new[] { "peripheral_config" },
            ["cash_drawer"] = new[] { "peripheral_config" },
            ["retail_data_cleanup"] = new[] { "data_maintenance" },
        };
        /// <summary>
        /// Starts empty. Because it is static, its entries are shared by every MainWindow instance
        /// rather than kept per window.
        /// </summary>
        private static readonly Dictionary<Button, string[]> NavPermMap = new Dictionary<Button, string[]>();
        #region Win32 interop for maximize with taskbar awareness

        /// <summary>
        /// Mirrors the Win32 MINMAXINFO structure, so the five POINT fields must stay in this exact
        /// order for marshalling to line up.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct MINMAXINFO
        {
            public POINT ptReserved;
            /// <summary>
            /// In Win32 this is the size a window takes when maximized.
            /// </summary>
            public POINT ptMaxSize;
            /// <summary>
            /// In Win32 this is the top-left position of the maximized window.
            /// </summary>
            public POINT ptMaxPosition;
            public POINT ptMinTrackSize;
            public POINT ptMaxTrackSize;
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct POINT { public int X; public int Y; }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        /// <summary>
        /// Declared as a class so it is passed by reference. Win32 requires cbSize to hold the
        /// structure's size before the structure is filled.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private class MONITORINFO
        {
            public int cbSize;
            public RECT rcMonitor;
            /// <summary>
            /// The work area excludes the taskbar, unlike rcMonitor, which covers the whole
            /// monitor.
            /// </summary>
            public RECT rcWork;
            public uint dwFlags;
        }

        #endregion

        /// <summary>
        /// Uses the default comparer, so lookups are ordinal and case-sensitive: "Retail" does not
        /// match "retail".
        /// </summary>
        private static readonly HashSet<string> HubNavKeys = new HashSet<string>
        {
            "retail", "mp_ops", "archive", "member", "management", "chain",
            "document", "price", "stock", "expiry", "report", "purchase", "wholesale", "promotion", "tools"
        };
    }
}
