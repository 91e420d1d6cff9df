/*
 * Holds the cashier's display and rule settings as process-wide static properties, kept in a JSON
 * file that is preferably under the user's application data folder. All values reach the statics
 * through ApplyFrom, which gets its input from three places: ReadConfig on first use
 * (EnsureLoaded), the user saving the two on-screen choices, and SyncFromServerAsync. That sync
 * merges merchant-side keys into the file, removes the ones the server no longer returns,
 * reapplies the file and raises CashierSettingsChanged. ApplyFrom resets most values to defaults
 * before overriding them from keys that are present, so a missing key yields the default. The
 * control itself edits the stock toggle and rounding mode, and a per-user Run-key autostart
 * switch.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Threading.Tasks;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 系统参数控件
    /// 收银台显示设置（显示/隐藏库存数量、取整方式、开机自启）
    /// </summary>
    public partial class SystemParamControl : UserControl
    {
        // 进程会话内全局：只读盘一次。因 SystemParamControl 以全局单例缓存了收银台的
        // 整棵 visual tree，若放在实例字段上，跨登录会永远残留上一家商户的设置。
        private static bool _settingsLoaded;

        /// <summary>
        /// Prefers a "talranix" folder under the user's application data; any failure creating it
        /// falls back to the exe directory, which may be read-only.
        /// </summary>
        private static string ConfigPath
        {
            get
            {
                try
                {
                    // 放到用户数据目录，避免装在 Program Files 下时写文件失败
                    var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "talranix");
                    // The existence check runs on every read of ConfigPath, so a folder deleted
                    // while the app runs is recreated on the next read or save.
                    if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    return Path.Combine(dir, "system_params.json");
                }
                catch
                {
                    return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "system_params.json");
                }
            }
        }

        /// <summary>
        /// Set from the legacy boolean "showStock" and then overridden by the string key
        /// "cashier_show_stock" when that key is present.
        /// </summary>
        public static bool ShowStock { get; private set; } = false;

        /// <summary> POS 结算金额入账取整方式。收款按同一方式代入。 </summary>
        public static string RoundingMode { get; private set; } = "none";

        // 以下为商品选择弹窗字段（与 mobile-v2 对齐）
        public static bool ShowBarcode { get; private set; } = false;
        public static bool ShowCartPoints { get; private set; } = false;
        /// <summary>
        /// ApplyFrom changes this only when "forbid_negative_stock" is in the file, and it never
        /// resets it. SyncFromServerAsync keeps that key out of the file, so after a sync the value
        /// is the one set directly from the server response.
        /// </summary>
        public static bool NoNegativeStock { get; private set; } = false;
        public static string ProductScope { get; private set; } = "all";
        /// <summary>
        /// Replaced with a new set on each ApplyFrom; it is empty when the key is missing or the
        /// text is not a JSON array.
        /// </summary>
        public static System.Collections.Generic.HashSet<int> HiddenCategoryIds { get; private set; } = new System.Collections.Generic.HashSet<int>();

        /// <summary> 搜索端维度（与手机端 searchFieldCatalog id 同源） </summary>
        public static System.Collections.Generic.HashSet<string> SearchFields { get; private set; } =
            new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase) { "name", "mnemonic", "barcode", "product_code" };

        /// <summary> 搜索匹配方式：模糊匹配 / 精确匹配 </summary>
        public static string SearchMode { get; private set; } = "fuzzy";

        /// <summary> 会员端匹配维度（与手机端 member_fields 同源） </summary>
        public static System.Collections.Generic.HashSet<string> MemberFields { get; private set; } =
            new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase) { "name", "phone", "cardNo", "memberCode" };

        /// <summary> 会员匹配方式：模糊匹配 / 精确匹配 </summary>
        public static string MemberMode { get; private set; } = "fuzzy";

        /// <summary> 是否允许储值（默认允许） </summary>
        public static bool AllowTopup { get; private set; } = true;

        /// <summary> 是否允许跨店充值 </summary>
        public static bool AllowTopupOwnMerchant { get; private set; } = true;

        /// <summary> 商品选择排序规则（与手机端 ProductPicker sortOptions 的 key 同源） </summary>
        public static string ProductOrder { get; private set; } = "default";
        /// <summary>
        /// Whitelist for ProductOrder; any other stored value, such as "price", is applied as
        /// "default".
        /// </summary>
        private static readonly string[] ProductOrderKeys = { "default", "code", "mnemonic", "stock", "heat", "sales" };

        /// <summary> 购物车显示字段（与收银页 CartItem 字段同源）；空集合表示全显示（兼容旧版默认） </summary>
        public static System.Collections.Generic.HashSet<string> CartFields { get; private set; } =
            new System.Collections.Generic.HashSet<string>();

        /// <summary>
        /// Whitelist checked for both "roundingMode" and "rounding_mode"; an unknown value such as
        /// "round_up" is applied as "none".
        /// </summary>
        private static readonly string[] RoundingModes = { "none", "round_down_jiao", "round_down_yuan", "round_yuan", "round_jiao", "round_half_yuan" };
        /// <summary>
        /// Allowed entries for SearchFields; ParseFieldSet drops anything else and falls back to
        /// the whole list when nothing survives.
        /// </summary>
        private static readonly string[] SearchFieldKeys = { "name", "mnemonic", "barcode", "product_code" };
        private static readonly string[] MemberFieldKeys = { "name", "phone", "cardNo", "memberCode" };

        /// <summary>库内 system_params 中「与收银台 UI/规则绑定」的键——以商户库为唯一 SoT。
        /// 从店铺配置回填时先清空再 UPSERT：删某键等价于「恢复默认」，杜绝 INSERT-only 只增不减
        /// （在安卓换登账号却不重启 App 时尤甚——明明同步了，读缓存仍停在上一家）。
        /// storeId / queueVerifyRange / comparison* 不在此列，另有业务用途不可随 UI 键删除。</summary>
        public static readonly string[] CashierUiScopedKeys = {
            "cashier_show_stock", "cashier_show_barcode", "cashier_category_hidden",
            "cashier_product_scope", "rounding_mode", "show_cart_points", "forbid_negative_stock",
            "cashier_search_fields", "cashier_search_mode", "cashier_member_fields", "cashier_member_mode",
            "cashier_cart_fields", "cashier_product_order", "cashier_allow_topup"
        };

        /// <summary>保存库存显示与取整方式并即时应用；失败时返回 false 并给出错误信息</summary>
        public static bool SaveSettings(bool showStock, string roundingMode, out string error)
        {
            // Stays null on success, so callers can test for null instead of checking the return
            // value.
            error = null;
            try
            {
                var obj = ReadConfig();
                obj["showStock"] = showStock;
                // Null or empty becomes "none". Other unknown strings are written as given, but
                // ApplyFrom maps them to "none" in memory.
                obj["roundingMode"] = string.IsNullOrEmpty(roundingMode) ? "none" : roundingMode;
                // Writing happens before applying, so a failed write leaves the static properties
                // unchanged and returns false with the message.
                SaveConfig(obj);
                ApplyFrom(obj);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>读取配置（同步，供收银页导航时调用）</summary>
        public static JObject ReadConfig()
        {
            try
            {
                // Reading ConfigPath may create the data folder as a side effect.
                var p = ConfigPath;
                if (File.Exists(p))
                    return JObject.Parse(File.ReadAllText(p));
            }
            catch { }
            // A missing file, an unreadable file or text that is not a JSON object all yield an
            // empty object, so callers see defaults, and the next save overwrites the broken file.
            return new JObject();
        }

        /// <summary>将配置写入本地 JSON 文件</summary>
        public static void SaveConfig(JObject obj)
        {
            // Write errors are not caught here; SaveSettings, BtnSave_Click and
            // SyncFromServerAsync each catch them.
            File.WriteAllText(ConfigPath, obj.ToString(Newtonsoft.Json.Formatting.Indented));
        }

        /// <summary>
        /// Reads two key families: camelCase booleans written by this control ("showStock",
        /// "roundingMode", "showCartPoints") and snake_case strings copied from the server. The
        /// snake_case ones are applied later and win. Example:
        /// {"showStock":true,"cashier_show_stock":"0"} gives ShowStock false.
        /// </summary>
        private static void ApplyFrom(JObject obj)
        {
            ShowStock = obj.Value<bool?>("showStock") ?? false;
            var rm = obj.Value<string>("roundingMode") ?? "none";
            RoundingMode = RoundingModes.Contains(rm) ? rm : "none";
            ShowCartPoints = obj.Value<bool?>("showCartPoints") ?? false;
            // 点菜/储值/备货以商户端智能参数为准，本机不设置；未加载智能参数时默认允许
            AllowTopup = true;
            AllowTopupOwnMerchant = true;
            // Resetting these before the overrides means a key removed by a sync returns to its
            // default instead of keeping the previous merchant's value.
            ShowBarcode = false;
            ProductScope = "all";
            SearchMode = "fuzzy";
            MemberMode = "fuzzy";
            ProductOrder = "default";
            // 字段开关（与手机端共享结构）；不在此集合中的字段不写入购物车显示
            CartFields = TalraNix.Shared.Retail.CartDisplay.Parse(obj.Value<string>("cashier_cart_fields"), false);

            // 覆盖部分默认值（如果存在）
            if (obj["cashier_show_stock"] != null) ShowStock = obj.Value<string>("cashier_show_stock") == "1";
            // For these string flags only "1" turns the option on; "0", "true" or "" leave it off.
            if (obj["cashier_show_barcode"] != null) ShowBarcode = obj.Value<string>("cashier_show_barcode") == "1";
            if (obj["rounding_mode"] != null)
            {
                var rm2 = obj.Value<string>("rounding_mode") ?? "none";
                RoundingMode = RoundingModes.Contains(rm2) ? rm2 : "none";
            }
            if (obj["show_cart_points"] != null) ShowCartPoints = obj.Value<string>("show_cart_points") == "1";
            // The top-up flags work the other way round: any value except "0" allows top-up,
            // including the "" that a sync stores for a null value.
            if (obj["cashier_allow_topup"] != null) AllowTopup = obj.Value<string>("cashier_allow_topup") != "0";
            // "cashier_topup_own_merchant" is not in CashierUiScopedKeys, so a sync neither writes
            // nor removes it; only a value already in the file is applied.
            if (obj["cashier_topup_own_merchant"] != null) AllowTopupOwnMerchant = obj.Value<string>("cashier_topup_own_merchant") != "0";
            if (obj["forbid_negative_stock"] != null) NoNegativeStock = obj.Value<string>("forbid_negative_stock") == "1";
            // Anything other than "weigh_only" becomes "all".
            if (obj["cashier_product_scope"] != null) ProductScope = (obj.Value<string>("cashier_product_scope") ?? "all") == "weigh_only" ? "weigh_only" : "all";
            // 搜索/会员匹配方式：库里未存过则用兜底（模糊），与上文变量初值一致、对齐手机端默认值行为
            if (obj["cashier_search_mode"] != null) SearchMode = (obj.Value<string>("cashier_search_mode") ?? "fuzzy") == "exact" ? "exact" : "fuzzy";
            if (obj["cashier_member_mode"] != null) MemberMode = (obj.Value<string>("cashier_member_mode") ?? "fuzzy") == "exact" ? "exact" : "fuzzy";
            // Reassigned on every call without a presence check, so a missing key clears the
            // hidden categories.
            HiddenCategoryIds = ParseIntSet(obj.Value<string>("cashier_category_hidden"));
            if (obj["cashier_product_order"] != null)
            {
                var ord = obj.Value<string>("cashier_product_order") ?? "default";
                ProductOrder = ProductOrderKeys.Contains(ord) ? ord : "default";
            }
            // Always rebuilt; a missing key restores all four search fields.
            SearchFields = ParseFieldSet(obj.Value<string>("cashier_search_fields"), SearchFieldKeys);
            MemberFields = ParseFieldSet(obj.Value<string>("cashier_member_fields"), MemberFieldKeys);
        }

        /// <summary> 解析 JSON 数组字符串为 int HashSet（分类隐藏等） </summary>
        private static System.Collections.Generic.HashSet<int> ParseIntSet(string json)
        {
            var set = new System.Collections.Generic.HashSet<int>();
            // Null or blank text gives an empty set without attempting to parse.
            if (string.IsNullOrWhiteSpace(json)) return set;
            try
            {
                var arr = JArray.Parse(json);
                foreach (var t in arr)
                {
                    int id;
                    // JArray elements are tested through their string form, so both 5 and "5"
                    // become 5, while "x" or 2.5 are skipped. For example ["3","x",5] gives {3,5}.
                    if (int.TryParse(t.ToString(), out id)) set.Add(id);
                }
            }
            catch { }
            return set;
        }

        /// <summary> 解析 JSON 数组字段集合；解析失败或为空时回退 allowed 全集（兼容旧版默认） </summary>
        private static System.Collections.Generic.HashSet<string> ParseFieldSet(string json, string[] allowed)
        {
            // The result ignores case, but the filter below uses a case-sensitive array lookup, so
            // "Name" is dropped and only "name" is kept.
            var cand = new System.Collections.Generic.HashSet<string>(
                StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(json))
            {
                try
                {
                    var arr = JArray.Parse(json);
                    foreach (var t in arr)
                    {
                        var k = t.ToString();
                        if (allowed.Contains(k)) cand.Add(k);
                    }
                }
                catch { }
            }
            // An empty result is treated as "use everything": "[]", ["foo"] and invalid JSON all
            // enable every allowed field, so "none selected" cannot be stored.
            if (cand.Count == 0)
            {
                foreach (var k in allowed) cand.Add(k);
            }
            return cand;
        }

        /// <summary> 成功拉取并即时应用后触发（供已打开的收银页刷新商品，避免返回才生效） </summary>
        public static event Action CashierSettingsChanged;

        /// <summary> 进收银台前从商户端同步备货/显示参数并写回本地 JSON，全局生效 </summary>
        public static async Task SyncFromServerAsync()
        {
            // Any network, parse or write failure is swallowed; the static properties and the file
            // stay as they were, and no event is raised.
            try
            {
                var resp = await ApiHelper.GetAsync(
                    "/api/peripheral/effective?userId=" + CurrentSession.UserId + "&storeId=" + CurrentSession.StoreId,
                    8000);
                if (string.IsNullOrEmpty(resp)) return;
                var root = JObject.Parse(resp);
                // A missing or false "success" flag stops the sync before the file is touched.
                if (!(root.Value<bool?>("success") ?? false)) return;
                // If "data" is missing or is not an object, it is treated as empty, which removes
                // every scoped key from the cached file.
                var settings = root["data"] as JObject ?? new JObject();

                var cfg = ReadConfig();
                // Tracks only whether the file must be rewritten.
                var changed = false;
                // 商户库为唯一 SoT：收银台 UI/规则键以「库内有无」为准，不再只写不删（表在时回填）。
                foreach (var key in CashierUiScopedKeys)
                {
                    if (key == "forbid_negative_stock") continue; // 安全键，不写入本地缓存，见下
                    // Whether the server has the key decides the outcome: present keys are copied
                    // into the file, absent keys are deleted from it, so ApplyFrom falls back to
                    // the default.
                    if (settings[key] != null)
                    {
                        // Stored as a string whatever the JSON type, so a number 1 becomes "1" and
                        // matches ApplyFrom's string comparisons.
                        cfg[key] = settings.Value<string>(key) ?? "";
                        changed = true;
                    }
                    else if (cfg.Property(key) != null)
                    {
                        cfg.Remove(key);
                        changed = true;
                    }
                }
                // Every key the server returns marks a change, so the file is rewritten on almost
                // every sync that returns settings.
                if (changed) SaveConfig(cfg);
                // forbid_negative_stock 直接从拉取结果读，绝不落到上一家缓存。
                NoNegativeStock = (settings.Value<string>("forbid_negative_stock") ?? "") == "1";
                // Re-reads the file that was just saved. If the save threw, execution jumps to the
                // catch and neither this call nor the event runs.
                ApplyFrom(ReadConfig()); // 即时应用到当前进程

                // Raised only after the new values are applied, so handlers read the updated
                // static properties.
                CashierSettingsChanged?.Invoke();
            }
            catch { }
        }

        /// <summary>
        /// Loads the file at most once per process; later changes reach the static properties only
        /// through SaveSettings, BtnSave_Click, SyncFromServerAsync or LoadSettings.
        /// </summary>
        public static void EnsureLoaded()
        {
            if (_settingsLoaded) return;
            // The flag is set before applying, so a concurrent second call returns at once instead
            // of reading the file again.
            _settingsLoaded = true;
            ApplyFrom(ReadConfig());
        }

        /// <summary>
        /// Fills the controls at construction; the Loaded handler fills them again each time the
        /// control is shown.
        /// </summary>
        public SystemParamControl()
        {
            InitializeComponent();
            LoadSettings();
        }

        private void SystemParamControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Re-reading on each Loaded picks up values a sync wrote to the file while the control
            // was hidden.
            LoadSettings();
            // 重建/布局同步开机自启状态（按钮样式须与 Loaded 同一时机写入）
            try { ToggleAutoStart.IsChecked = IsAutoStartEnabled(); } catch { }
        }

        // ===== 开机自启（注册表 CurrentUser Run） =====
        private const string AutoStartRegPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Name of the value under the current user's Run key; both the check and the removal
        /// depend on it.
        /// </summary>
        private const string AutoStartValueName = "TalraNixClient";

        private static string AutoStartCommand()
        {
            // 取实际运行路径：兼容 exe 重命名/移动目录。
            var exe = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
            // Quoted so an install path containing spaces is read as a single command.
            return "\"" + exe + "\"";
        }

        internal static bool IsAutoStartEnabled()
        {
            try
            {
                // Only the presence of the value is checked, not whether it points to the current
                // executable; a missing Run key counts as disabled.
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(AutoStartRegPath, false))
                    return k?.GetValue(AutoStartValueName) != null;
            }
            catch { return false; }
        }

        internal static void SetAutoStart(bool enabled)
        {
            // CreateSubKey opens the key for writing, creating it if needed.
            using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(AutoStartRegPath))
            {
                if (k == null) return;
                // Enabling again overwrites the value with the current exe path. Disabling passes
                // false so that a value that is already absent raises no error.
                if (enabled) k.SetValue(AutoStartValueName, AutoStartCommand());
                else k.DeleteValue(AutoStartValueName, false);
            }
        }

        private void ToggleAutoStart_Changed(object sender, RoutedEventArgs e)
        {
            // A null check state counts as off. Registry errors are shown in a dialog, and the
            // toggle keeps the user's state.
            try { SetAutoStart(ToggleAutoStart.IsChecked ?? false); }
            catch (Exception ex) { Views.ModernMessageBox.Show("设置开机自启失败：" + ex.Message, "提示", Views.ModernMessageBox.MsgBoxType.Warning, Window.GetWindow(this)); }
        }

        private void LoadSettings()
        {
            // Clearing the flag forces EnsureLoaded to re-read the file. This reloads the global
            // static properties as well as the controls shown here.
            _settingsLoaded = false;
            EnsureLoaded();
            ToggleShowStock.IsChecked = ShowStock;
            // Every item in the combo box must be a ComboBoxItem, or the foreach cast throws.
            foreach (ComboBoxItem it in CmbRoundingMode.Items)
            {
                if (it.Tag as string == RoundingMode) { CmbRoundingMode.SelectedItem = it; break; }
            }
            // When no item's Tag matches, for example a rounding mode synced from the server that
            // the combo does not list, the first item is selected.
            if (CmbRoundingMode.SelectedIndex < 0) CmbRoundingMode.SelectedIndex = 0;
        }

        private void ToggleShowStock_Changed(object sender, RoutedEventArgs e)
        {
            // 保存时生效
        }

        private void CmbRoundingMode_Changed(object sender, SelectionChangedEventArgs e)
        {
            // 保存时生效
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            var show = ToggleShowStock.IsChecked ?? false;
            // No selection, or an item without a string Tag, saves "none".
            var rm = (CmbRoundingMode.SelectedItem as ComboBoxItem)?.Tag as string ?? "none";

            try
            {
                // Reading the file first keeps the other keys in it, including the synced ones,
                // instead of replacing the whole file.
                var obj = ReadConfig();
                obj["showStock"] = show;
                obj["roundingMode"] = rm;
                SaveConfig(obj);
                // Only the camelCase keys are written here, so a synced "cashier_show_stock" or
                // "rounding_mode" still in the file takes precedence over these choices in memory.
                ApplyFrom(obj);

                Views.ModernMessageBox.Show("设置已保存！", "提示", Views.ModernMessageBox.MsgBoxType.Info, Window.GetWindow(this));
            }
            catch (Exception ex)
            {
                Views.ModernMessageBox.Show("保存失败：" + ex.Message, "错误", Views.ModernMessageBox.MsgBoxType.Error, Window.GetWindow(this));
            }
        }

        public void ApplyTheme(bool isDark)
        {
            // 不需要处理动态颜色，因为使用了StaticResource动态资源引用全局样式
        }
    }
}
