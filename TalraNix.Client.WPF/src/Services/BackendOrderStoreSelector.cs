/*
 * Drives a store ComboBox on an order screen. LoadAsync fetches the order-scoped store list and
 * filters it through StorePermissionHelper. It then removes duplicates, may preselect the only
 * store, and rebinds the combo. User changes arrive through SelectionChanged, which asks for
 * confirmation when the order already has items and awaits the prepareChange callback with the new
 * id before committing the store. Each load and each user switch bumps Revision, sets IsBusy
 * around the work, rebinds, recomputes IsEnabled and invokes stateChanged so the host can refresh.
 * Once the order is existing, the combo stays disabled and user switches are ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Controls;

namespace TalraNix.Client.WPF.Services
{
    /// <summary>Sole order-store selector contract used by backend billing screens.</summary>
    public sealed class BackendOrderStoreSelector
    {
        private readonly ComboBox _selector;
        /// <summary>
        /// True for an order that already has a store. It blocks user switching and keeps the combo
        /// disabled. MarkSaved sets it to true, and nothing here sets it back to false.
        /// </summary>
        private bool _existing;
        private readonly Func<bool> _hasItems;
        private readonly Func<int, Task> _prepareChange;
        private readonly Action _stateChanged;
        private List<StoreItem> _stores = new List<StoreItem>();
        /// <summary>
        /// Id 0 is the "no store chosen" placeholder. StoreName returns an empty string for it, and
        /// CanOrder is false.
        /// </summary>
        private StoreItem _selected = new StoreItem { Id = 0, Name = "请选择门店" };
        private bool _enabled = true;
        /// <summary>
        /// Set while BindSelection rewrites ItemsSource and SelectedItem, so the SelectionChanged
        /// events that this raises are ignored rather than treated as user switches.
        /// </summary>
        private bool _binding;

        public bool IsReady { get; private set; }
        public bool IsBusy { get; private set; }
        public int Revision { get; private set; }
        public int StoreId => _selected.Id;
        public string StoreName => _selected.Id <= 0 ? "" : _selected.Name;
        public string Error { get; private set; } = "";
        /// <summary>
        /// The selected id must also be in the loaded list. An original store set by SetOriginal
        /// that is missing from the permitted list is still shown, but CanOrder stays false.
        /// </summary>
        public bool CanOrder => IsReady && !IsBusy && _selected.Id > 0 && _stores.Any(s => s.Id == _selected.Id);

        public BackendOrderStoreSelector(ComboBox selector, bool existing, Func<bool> hasItems, Func<int, Task> prepareChange, Action stateChanged)
        {
            _selector = selector; _existing = existing; _hasItems = hasItems; _prepareChange = prepareChange; _stateChanged = stateChanged;
            _selector.IsEnabled = false;
            _selector.SelectionChanged += SelectionChanged;
        }

        /// <summary>
        /// The combo is enabled only when the caller allows it, the list is loaded, nothing is in
        /// flight and the order is not existing. It is re-run after each state change so these
        /// conditions are rechecked.
        /// </summary>
        public void SetEnabled(bool enabled) { _enabled = enabled; _selector.IsEnabled = enabled && IsReady && !IsBusy && !_existing; }

        public void SetOriginal(int id, string name)
        {
            // Valid only for existing orders with a positive id; anything else throws before the
            // selection changes.
            if (!_existing || id <= 0) throw new InvalidOperationException("原单门店无效，请重新加载单据");
            _selected = new StoreItem { Id = id, Name = name ?? "" };
            BindSelection();
        }

        public void MarkSaved()
        {
            // A saved order must have a real store. After this call the selector locks and
            // SelectionChanged ignores further picks.
            if (StoreId <= 0) throw new InvalidOperationException("已保存单据缺少门店");
            _existing = true;
            SetEnabled(_enabled);
        }

        private void BindSelection()
        {
            _binding = true;
            try
            {
                // Rebuilds the list as placeholder plus loaded stores. A selected store missing
                // from the list, such as an original store, is appended so it can still be shown.
                // First() below therefore always finds a match: id 0 hits the placeholder, and any
                // positive id is either loaded or appended.
                var items = new List<StoreItem> { new StoreItem { Id = 0, Name = "请选择门店" } };
                items.AddRange(_stores);
                if (_selected.Id > 0 && !items.Any(s => s.Id == _selected.Id)) items.Add(_selected);
                _selector.ItemsSource = items;
                _selector.SelectedItem = items.First(s => s.Id == _selected.Id);
            }
            finally { _binding = false; }
        }

        /// <summary>Single loader for default, scoped, limited, denied, failed and retry states.</summary>
        public async Task LoadAsync()
        {
            // A call made while a load or switch is running returns at once without loading.
            if (IsBusy) return;
            IsBusy = true; IsReady = false; Error = "";
            int token = ++Revision;
            SetEnabled(_enabled); _stateChanged?.Invoke();
            try
            {
                var raw = await ApiHelper.GetAsync("/api/stores?scope=order", 10000);
                var list = StorePermissionHelper.ParseAndFilter(raw, "order");
                // Drops ids of 0 or below and keeps the first entry per id, so entries with ids 3,
                // 3 and 5 become stores 3 and 5.
                _stores = list.OfType<JObject>().Select(s => new StoreItem { Id = ApiHelper.SafeGetInt(s["id"]), Name = s.Value<string>("name") ?? "" })
                    .Where(s => s.Id > 0).GroupBy(s => s.Id).Select(g => g.First()).ToList();
                // Also covers a filtered list in which no entry had a positive id.
                if (_stores.Count == 0) throw new InvalidOperationException("没有可开单门店权限");
                // Auto-selection applies only to new orders with nothing picked yet. With one
                // store, id 7, store 7 is selected; with stores 7 and 9 the placeholder stays.
                if (!_existing && _selected.Id == 0)
                {
                    int singleStoreId = StorePermissionHelper.DefaultOrderStoreId(_stores.Select(s => s.Id));
                    if (singleStoreId > 0) _selected = _stores.First(s => s.Id == singleStoreId);
                }
                IsReady = true;
            }
            catch (Exception ex) { Error = ex.Message; }
            finally
            {
                // Runs on failure too. IsReady stays false, so the combo stays disabled, Error
                // holds the message, and calling LoadAsync again retries.
                IsBusy = false; BindSelection(); SetEnabled(_enabled); _stateChanged?.Invoke();
            }
        }

        /// <summary>User switch is the only select path. Existing rows are prepared for the new store before it is committed.</summary>
        private async void SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores events raised by BindSelection, events on locked orders, events during a
            // load or switch, and events while disabled. The pattern also rejects a null
            // selection.
            if (_binding || _existing || !IsReady || IsBusy || !_enabled || _selector.SelectedItem is not StoreItem next) return;
            if (next.Id == _selected.Id) { return; }
            bool hasItems = _hasItems?.Invoke() == true;
            // When items exist, picking the placeholder (Id 0) is refused without a dialog, and a
            // real store needs a Yes answer. A refusal rebinds to restore the previous visible
            // selection. With no items the switch goes ahead, including a switch back to the
            // placeholder.
            if (hasItems && !(next.Id > 0 && MessageBox.Show("切换门店将重新核对价格、库存及来源权限。确定继续？", "切换门店", MessageBoxButton.YesNo) == MessageBoxResult.Yes))
            {
                BindSelection(); return;
            }
            IsBusy = true; Error = "";
            int token = ++Revision;
            SetEnabled(_enabled); _stateChanged?.Invoke();
            try
            {
                // _selected changes only after prepareChange completes. If prepareChange throws,
                // the old store stays and the finally block rebinds the combo to it.
                if (hasItems && _prepareChange != null) await _prepareChange(next.Id);
                _selected = next;
            }
            catch (Exception ex) { Error = ex.Message + "；已保留原门店及明细，请重试"; }
            finally { IsBusy = false; BindSelection(); SetEnabled(_enabled); _stateChanged?.Invoke(); }
        }
    }
}
