using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;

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
}
