/*
 * Works out which stores the current session may view or order from, and applies that to
 * store-list JSON returned by the API. An admin, matched by role or username "admin" after
 * trimming and ignoring case, gets null from the id accessors, meaning no filtering. Other users
 * get their session grant lists reduced to distinct positive ids. ParseAndFilter checks the
 * response envelope, runs FilterStores and throws on failure or an empty result, so callers
 * receive only a non-empty array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace TalraNix.Client.WPF.Services
{
    public static class StorePermissionHelper
    {
        public static bool IsAdmin()
        {
            var role = (CurrentSession.Role ?? "").Trim();
            var username = (CurrentSession.Username ?? "").Trim();
            return role.Equals("admin", StringComparison.OrdinalIgnoreCase) || username.Equals("admin", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Admin has no client scope; clients always read only explicit logged-in grants.</summary>
        public static List<int> ViewIds()
        {
            // Null means unrestricted. Callers must tell null apart from an empty list, which
            // allows nothing.
            if (IsAdmin()) return null;
            return NormalizeIds(CurrentSession.ViewStoreIds);
        }

        public static List<int> OrderIds()
        {
            if (IsAdmin()) return null;
            return NormalizeIds(CurrentSession.OrderStoreIds);
        }

        public static List<int> AllowedIds()
        {
            if (IsAdmin()) return null;
            return NormalizeIds(CurrentSession.AllowedStoreIds);
        }

        public static JArray FilterStores(JArray stores, string mode = "all", bool excludeDisabled = false)
        {
            // "view" and "order" pick their own grant lists; any other mode string uses
            // AllowedIds.
            var allowed = mode == "view" ? ViewIds() : mode == "order" ? OrderIds() : AllowedIds();
            var allowedSet = allowed == null ? null : new HashSet<int>(allowed);
            // Order mode always drops disabled stores, whatever excludeDisabled says.
            bool needsEnabled = excludeDisabled || mode == "order";
            var filtered = new JArray();
            foreach (var raw in stores ?? new JArray())
            {
                if (!(raw is JObject store)) continue;
                var id = ApiHelper.SafeGetInt(store, "id");
                if (allowedSet != null && !allowedSet.Contains(id)) continue;
                if (needsEnabled && IsDisabled(store)) continue;
                filtered.Add(store);
            }
            return filtered;
        }

        public static bool IsDisabled(JObject store)
        {
            string status = store?.Value<string>("status") ?? "";
            // Compared to "disabled" ignoring case; a missing status counts as enabled.
            return string.Equals(status, "disabled", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Strictly validates the API contract before any UI can use the response.</summary>
        public static JArray ParseAndFilter(string json, string mode = "all", bool excludeDisabled = false)
        {
            var result = JObject.Parse(json);
            // success must be true, and a missing or null value counts as false. data must be an
            // array. The thrown message falls back from error, to message, to a generic text.
            if (!result.Value<bool?>("success").GetValueOrDefault() || !(result["data"] is JArray stores))
                throw new InvalidOperationException(result.Value<string>("error") ?? result.Value<string>("message") ?? "门店加载失败，请重试");
            var list = FilterStores(stores, mode, excludeDisabled);
            // An empty result after filtering throws. The order message is used only for "order";
            // every other mode gets the view message.
            if (list.Count == 0) throw new InvalidOperationException(mode == "order" ? "没有可开单门店权限，请联系管理员授权" : "没有可查看门店权限，请联系管理员授权");
            return list;
        }

        private static List<int> NormalizeIds(IEnumerable<int> ids)
            => (ids ?? Enumerable.Empty<int>()).Where(id => id > 0).Distinct().ToList();

        /// <summary>Default is only for one allowed store; multiple stores require explicit user selection.</summary>
        public static int DefaultOrderStoreId(IEnumerable<int> storeIds)
        {
            var ids = NormalizeIds(storeIds);
            // Ids 5, 5 normalise to one id and give 5. Ids 5, 6 give 0, meaning no default.
            return ids.Count == 1 ? ids[0] : 0;
        }
    }
}
