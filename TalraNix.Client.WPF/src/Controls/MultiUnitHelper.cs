/*
 * Loads a product and its package units from the store-aware product API, and lets the user pick
 * one unit in a modal dialog built in code. GetProductForStoreAsync reads a single product row for
 * one store and turns every mismatch into an InvalidOperationException carrying the server's error
 * or a fallback message. GetUnitsForProductAsync starts the list with the base unit at rate 1,
 * then appends package units whose price depends on priceMode. In non-strict mode a failed request
 * keeps whatever was collected so far; in strict mode the failure propagates.
 * GetUnitsForPageStoreAsync wraps the non-strict call for UI use, and ShowUnitSelectionDialog
 * treats element 0 of that list as the base unit when labelling choices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Themes;

namespace TalraNix.Client.WPF.Controls
{
    public static class MultiUnitHelper
    {
        /// <summary>
        /// Rejects zero or negative ids before any request. The request asks for one row filtered
        /// by productId, and the returned row's id is checked again, so a row for any other product
        /// is reported as unavailable rather than returned.
        /// </summary>
        public static async Task<JObject> GetProductForStoreAsync(int productId, int storeId, bool onlyOnShelf = false)
        {
            if (storeId <= 0 || productId <= 0) throw new InvalidOperationException("请先选择门店和商品");
            var resp = await ApiHelper.GetAsync($"/api/products?productId={productId}&storeId={storeId}&page=1&pageSize=1" + (onlyOnShelf ? "&onlyOnShelf=1" : ""), 10000);
            var j = JObject.Parse(resp);
            // A response without success true or without a data array raises the server's error
            // text, or a generic message when none is given.
            if (j.Value<bool?>("success") != true || !(j["data"] is JArray data))
                throw new InvalidOperationException(j.Value<string>("error") ?? "门店商品读取失败");
            // OfType skips array entries that are not JSON objects.
            var product = data.OfType<JObject>().FirstOrDefault(p => ApiHelper.SafeGetInt(p["id"]) == productId);
            if (product == null) throw new InvalidOperationException("商品在所选门店不可用");
            return product;
        }

        /// <summary>
        /// 从 /api/products/{id}/packages?storeId= 加载多包装单位（门店级零售价覆盖）
        /// </summary>
        public static async Task<List<UnitSelection>> GetUnitsForPageStoreAsync(
            int productId, string baseUnit, string baseBarcode, double basePrice, int priceMode, int storeId)
        {
            try
            {
                // Non-strict mode swallows request and parse errors inside the callee, so the only
                // InvalidOperationException that reaches this catch is the non-positive storeId
                // guard.
                return await GetUnitsForProductAsync(productId, baseUnit, baseBarcode, basePrice, priceMode, storeId, strict: false);
            }
            catch (InvalidOperationException ex)
            {
                MessageBox.Show(ex.Message, "请先选择门店");
                // An empty list here carries no base unit, unlike a failed request, which still
                // yields the base unit.
                return new List<UnitSelection>();
            }
        }

        /// <summary>
        /// Only an explicitly passed storeId is validated; a null storeId falls back to
        /// CurrentSession.StoreId without that check.
        /// </summary>
        public static async Task<List<UnitSelection>> GetUnitsForProductAsync(
            int productId, string baseUnit, string baseBarcode, double basePrice,
            int priceMode = -1, int? storeId = null, bool strict = false)
        {
            if (storeId.HasValue && storeId.Value <= 0)
                throw new InvalidOperationException("请先选择门店，再读取包装单位");
            var units = new List<UnitSelection>();
            // The base unit is always element 0, with rate 1, the caller's price, and fallbacks
            // when the name or barcode is null.
            units.Add(new UnitSelection
            {
                ConversionRate = 1, IsPackage = false,
                UnitName = baseUnit ?? "个", Barcode = baseBarcode ?? "", Price = basePrice
            });

            try
            {
                var resp = await ApiHelper.GetAsync(
                    $"/api/products/{productId}/packages?storeId=" + (storeId ?? CurrentSession.StoreId), 10000);
                // In strict mode an empty response is an error; in non-strict mode it is skipped
                // and only the base unit is returned.
                if (strict && string.IsNullOrEmpty(resp)) throw new InvalidOperationException("包装单位加载失败");
                if (!string.IsNullOrEmpty(resp))
                {
                    var j = Newtonsoft.Json.Linq.JObject.Parse(resp);
                    if (strict && (j.Value<bool?>("success") != true || !(j["data"] is Newtonsoft.Json.Linq.JArray)))
                        throw new InvalidOperationException(j.Value<string>("error") ?? "包装单位加载失败");
                    // Non-strict mode ignores a response lacking success true or a data array
                    // instead of raising.
                    if (j["success"]?.Value<bool>() == true && j["data"] is Newtonsoft.Json.Linq.JArray data)
                    {
                        foreach (var item in data)
                        {
                            // Missing prices read as 0, so 0 means the server gave no value for
                            // that price.
                            double pkgPrice = item.Value<double?>("packagePrice") ?? 0;
                            double wholesalePrice = item.Value<double?>("wholesalePrice") ?? 0;
                            double deliveryPrice = item.Value<double?>("deliveryPrice") ?? 0;
                            // Modes 0 and 2 prefer a positive wholesalePrice; mode 3 prefers
                            // deliveryPrice, then wholesalePrice; any other mode, including the
                            // default -1, keeps packagePrice. Example: packagePrice 12, wholesale
                            // 10, delivery 0 in mode 3 gives 10.
                            if (priceMode == 0 || priceMode == 2)
                            {
                                // 零售/批发：若服务器给出了批发值，以其为准
                                if (wholesalePrice > 0) pkgPrice = wholesalePrice;
                            }
                            else if (priceMode == 3)
                            {
                                if (deliveryPrice > 0) pkgPrice = deliveryPrice;
                                else if (wholesalePrice > 0) pkgPrice = wholesalePrice;
                            }
                            // A missing conversionRate defaults to 1, and the unit name tries
                            // unitName, then packageUnit, then a fixed fallback.
                            units.Add(new UnitSelection
                            {
                                ConversionRate = item.Value<double?>("conversionRate") ?? 1,
                                IsPackage = true,
                                UnitName = item.Value<string>("unitName") ?? item.Value<string>("packageUnit") ?? "大包装",
                                Barcode = item.Value<string>("packageBarcode") ?? "",
                                Price = pkgPrice
                            });
                        }
                    }
                }
            }
            catch
            {
                // Strict mode rethrows everything, parse errors included; otherwise the base unit
                // plus any packages added before the failure are returned.
                if (strict) throw;
                /* 服务器无此端点时仅使用基本单位 */
            }

            // Every entry, the base unit included, gets element 0's name as BaseUnitName.
            var baseUnitName = units.Count > 0 ? units[0].UnitName : "";
            foreach (var u in units) u.BaseUnitName = baseUnitName;
            return units;
        }

        /// <summary>
        /// 显示单位选择弹窗（如果商品只有一种单位则返回该单位）
        /// </summary>
        public static UnitSelection ShowUnitSelectionDialog(Window owner, List<UnitSelection> units, string productName)
        {
            // Null input returns null, and a single unit is returned directly without showing a
            // window.
            if (units == null || units.Count <= 1)
                return units?.FirstOrDefault();

            // Height grows 36 per unit from 200 and is capped at 400: 3 units give 308, and 6
            // units give 416, clamped to 400.
            var dialog = new Window
            {
                Title = "选择单位 - " + productName,
                Width = 360, Height = Math.Min(200 + units.Count * 36, 400),
                WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = owner,
                ResizeMode = ResizeMode.NoResize, WindowStyle = WindowStyle.SingleBorderWindow
            };

            var grid = new System.Windows.Controls.Grid { Margin = new Thickness(16) };
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var prompt = new System.Windows.Controls.TextBlock
            {
                Text = "该商品有多种单位，请选择：", Margin = new Thickness(0, 0, 0, 10), FontSize = 14
            };
            System.Windows.Controls.Grid.SetRow(prompt, 0);
            grid.Children.Add(prompt);

            var list = new System.Windows.Controls.ListBox
            {
                Margin = new Thickness(0, 0, 0, 10), FontSize = 14
            };
            // Labels are added in list order, so SelectedIndex maps straight back into units.
            // Package labels state the rate against element 0's name; a rate of 12 reads as one
            // package equals 12 base units.
            foreach (var u in units)
            {
                string label = u.IsPackage
                    ? $"{u.UnitName}（1{u.UnitName} = {u.ConversionRate}{units[0].UnitName}）"
                    : $"{u.UnitName}（基本单位）";
                list.Items.Add(label);
            }
            // Preselecting the first row means OK without a click returns the base unit.
            if (list.Items.Count > 0) list.SelectedIndex = 0;
            System.Windows.Controls.Grid.SetRow(list, 1);
            grid.Children.Add(list);

            // 按钮
            var btnPanel = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            var okBtn = new System.Windows.Controls.Button { Content = "确定", Width = 80, Height = 32, Margin = new Thickness(0, 0, 8, 0) };
            var cancelBtn = new System.Windows.Controls.Button { Content = "取消", Width = 80, Height = 32 };

            UnitSelection result = null;
            // OK, double-click and Enter share one path: result is set only when a row is
            // selected, and the dialog still closes with true otherwise, returning null.
            okBtn.Click += (s, e) => { if (list.SelectedIndex >= 0) result = units[list.SelectedIndex]; dialog.DialogResult = true; dialog.Close(); };
            cancelBtn.Click += (s, e) => { dialog.DialogResult = false; dialog.Close(); };
            list.MouseDoubleClick += (s, e) => { if (list.SelectedIndex >= 0) result = units[list.SelectedIndex]; dialog.DialogResult = true; dialog.Close(); };
            list.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Return && list.SelectedIndex >= 0) { result = units[list.SelectedIndex]; dialog.DialogResult = true; dialog.Close(); e.Handled = true; } };

            btnPanel.Children.Add(okBtn);
            btnPanel.Children.Add(cancelBtn);
            // The third row is added after the grid is built, and the button panel is placed in
            // it.
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
            System.Windows.Controls.Grid.SetRow(btnPanel, 2);
            grid.Children.Add(btnPanel);

            dialog.Content = grid;
            // Cancel or closing the window returns null, so callers must treat null as no choice.
            if (dialog.ShowDialog() != true) return null;
            return result;
        }
    }

    /// <summary>
    /// 商品基础搜索（按关键字）
    /// </summary>
    public static class NormalProductSearcher
    {
        /// <summary>
        /// A null or empty keyword requests the unfiltered list. Any exception, or a response
        /// without success and data, yields an empty list, so a failure looks the same as no
        /// matches.
        /// </summary>
        public static async Task<List<ProductItem>> SearchAsync(string keyword)
        {
            try
            {
                var url = string.IsNullOrEmpty(keyword) ? "/api/products" : "/api/products?keyword=" + Uri.EscapeDataString(keyword);
                var resp = await ApiHelper.GetAsync(url, 10000);
                var j = Newtonsoft.Json.Linq.JObject.Parse(resp);
                var list = new List<ProductItem>();
                if (j["success"]?.Value<bool>() == true && j["data"] is Newtonsoft.Json.Linq.JArray data)
                {
                    foreach (var item in data)
                    {
                        // Missing text fields become empty strings instead of null.
                        list.Add(new ProductItem
                        {
                            Id = ApiHelper.SafeGetInt(item["id"]),
                            ProductCode = item["productCode"]?.ToString() ?? "",
                            Barcode = item["barcode"]?.ToString() ?? "",
                            Name = item["name"]?.ToString() ?? "",
                            CategoryName = item["categoryName"]?.ToString() ?? "",
                            Unit = item["unit"]?.ToString() ?? "",
                            UnitName = item["unitName"]?.ToString() ?? "",
                            MnemonicCode = item["mnemonicCode"]?.ToString() ?? "",
                            CostPrice = ApiHelper.SafeGetDecimal(item["costPrice"])
                        });
                    }
                }
                return list;
            }
            catch { return new List<ProductItem>(); }
        }
    }
}
