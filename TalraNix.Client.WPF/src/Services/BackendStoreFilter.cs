/*
 * Fills a list page's store ComboBox with an all-stores entry plus the stores the account may
 * view. It calls the page's reload delegate when the user changes the selection. Loading runs once
 * and is shared by concurrent callers. Selection events raised while the items are being bound, or
 * before loading has finished, do not trigger a reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Controls;

namespace TalraNix.Client.WPF.Services
{
    /// <summary>
    /// 后台单据列表的门店筛选：加载当前帐号可查看的门店（首项「全部门店」= 0），
    /// 用户切换门店时调用 reload。编辑页的开单门店见 BackendOrderStoreSelector。
    /// </summary>
    public sealed class BackendStoreFilter
    {
        private readonly ComboBox _selector;
        private readonly Action _reload;
        private Task _loading;
        private bool _binding;

        public bool IsReady { get; private set; }
        /// <summary>
        /// Gives 0 for the all-stores entry and when nothing is selected, so callers treat 0 as no
        /// store filter.
        /// </summary>
        public int StoreId => (_selector.SelectedItem as IdName)?.Id ?? 0;

        public BackendStoreFilter(ComboBox selector, Action reload)
        {
            _selector = selector; _reload = reload;
            _selector.DisplayMemberPath = "Name";
            // Both guards keep the programmatic selection made in LoadAsync from firing a reload.
            _selector.SelectionChanged += (s, e) => { if (!_binding && IsReady) _reload?.Invoke(); };
        }

        /// <summary>首次调用时加载门店；加载中再次调用等同一次加载；失败时抛出，下次调用重试。</summary>
        public Task EnsureLoadedAsync()
        {
            if (IsReady) return Task.CompletedTask;
            // A pending task is returned to every caller. A completed or faulted one is replaced,
            // so a failed load is tried again on the next call.
            if (_loading == null || _loading.IsCompleted) _loading = LoadAsync();
            return _loading;
        }

        private async Task LoadAsync()
        {
            var raw = await ApiHelper.GetAsync("/api/stores?scope=view", 10000);
            var list = StorePermissionHelper.ParseAndFilter(raw, "view");
            var items = new List<IdName> { new IdName { Id = 0, Name = "全部门店" } };
            // Stores with an id of 0 or less are dropped, so none can clash with the all-stores id
            // 0.
            items.AddRange(list.OfType<JObject>().Select(s => new IdName { Id = ApiHelper.SafeGetInt(s, "id"), Name = s.Value<string>("name") ?? "" })
                .Where(s => s.Id > 0));
            _binding = true;
            try
            {
                _selector.ItemsSource = items;
                _selector.SelectedIndex = 0;
            }
            finally { _binding = false; }
            // Set last, so IsReady turns true only after the items and selection are in place. If
            // the request or the parsing throws, it stays false.
            IsReady = true;
        }
    }
}
