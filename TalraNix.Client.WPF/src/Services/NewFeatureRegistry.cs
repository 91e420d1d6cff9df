/*
 * Decides whether a menu entry shows a "new" badge by mapping each key, case-insensitively, to a
 * go-live date, with the badge lasting BadgeDays days from that date. AnyNewUnder scans every
 * registered key, keeps the badged ones and maps each to a parent navigation key through a fixed
 * switch.
 */
using System;
using System.Collections.Generic;

namespace TalraNix.Client.WPF.Services
{
    public static class NewFeatureRegistry
    {
        public const int BadgeDays = 7;

        private static readonly Dictionary<string, DateTime> LiveDates =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase)
        {
            { "product_spec_group", new DateTime(2026, 10, 26) },
        };

        public static bool IsNew(string menuKey)
        {
            if (string.IsNullOrEmpty(menuKey)) return false;
            DateTime added;
            if (!LiveDates.TryGetValue(menuKey, out added)) return false;
            // Both sides are whole dates, so a key going live on day D is new from D through D+6,
            // and before D the difference is negative and shows no badge.
            double days = (DateTime.Today - added.Date).TotalDays;
            return days >= 0 && days < BadgeDays;
        }

        public static bool AnyNewUnder(string parentNav)
        {
            if (string.IsNullOrEmpty(parentNav)) return false;
            foreach (var kv in LiveDates)
            {
                if (!IsNew(kv.Key)) continue;
                var p = MenuParentOf(kv.Key);
                if (p == parentNav) return true;
            }
            return false;
        }

        private static string MenuParentOf(string menuKey)
        {
            // Unlisted keys map to the empty string, which can never match because AnyNewUnder
            // rejects an empty parentNav first.
            switch (menuKey)
            {
                case "product_spec_group": return "archive";
                default: return "";
            }
        }
    }
}
