/*
 * Runs the package-unit rows of the product editor, all held in the shared packageList that
 * pkgGrid displays. LoadPackagesAsync replaces the rows with the server's packages for the product
 * and the selected store. OnPackageGridButtonClick edits a row's extra barcodes or deletes a row.
 * SavePackagesAsync commits the grid edit, then PUTs rows that have an Id and POSTs new rows. For
 * new rows it writes the returned Id back, so the next save updates them instead of creating them
 * again. Server replies are read through a "success" flag, and their text comes from "error", then
 * "message", then a fixed fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    public partial class ProductListControl : UserControl
    {
        private sealed partial class PackageEditorContext
        {
            internal async void OnPackageGridButtonClick(object sender, RoutedEventArgs e)
            {
                // OriginalSource is used because the click bubbles up from a button inside the
                // grid. Clicks from anything that is not a Button, or whose DataContext is not a
                // package row, are ignored.
                if (e.OriginalSource is not Button button)
                {
                    return;
                }

                if (button.DataContext is not PackageItemExtended item)
                {
                    return;
                }

                // The button's Tag selects the action: "more" or "delete". Any other tag does
                // nothing.
                var action = button.Tag?.ToString();
                if (action == "more")
                {
                    // This is a modal dialog owned by parentWin. The text reaches the row only
                    // through the OK button, so closing the window any other way discards the
                    // edit.
                    var inputWin = new Window
                    {
                        Title = "更多条形码",
                        Width = 400,
                        Height = 300,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        Owner = parentWin,
                        ResizeMode = ResizeMode.NoResize
                    };

                    var panel = new StackPanel { Margin = new Thickness(20) };
                    panel.Children.Add(new TextBlock
                    {
                        Text = "输入多个条码，每行一个：",
                        FontSize = 13,
                        Margin = new Thickness(0, 0, 0, 10)
                    });

                    var txtMore = new TextBox
                    {
                        Text = item.MoreBarcodes,
                        AcceptsReturn = true,
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                        Height = 150,
                        FontSize = 13
                    };
                    panel.Children.Add(txtMore);

                    var btnOk = new Button
                    {
                        Content = "确定",
                        Width = 80,
                        Height = 28,
                        Margin = new Thickness(0, 10, 0, 0),
                        HorizontalAlignment = HorizontalAlignment.Right
                    };
                    btnOk.Click += (_, _) =>
                    {
                        // The multi-line text is stored as typed; nothing here splits it into
                        // separate barcodes.
                        item.MoreBarcodes = txtMore.Text;
                        inputWin.Close();
                    };
                    panel.Children.Add(btnOk);

                    inputWin.Content = panel;
                    inputWin.ShowDialog();
                }
                else if (action == "delete")
                {
                    // An Id above 0 means the row exists on the server, so deleting it asks for
                    // confirmation and calls the API. Unsaved rows are simply dropped from the
                    // list without a prompt.
                    if (item.Id > 0)
                    {
                        if (MessageBox.Show("确定删除此包装单位？", "确认", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                        {
                            return;
                        }

                        try
                        {
                            var result = JObject.Parse(await ApiHelper.DeleteAsync("/api/packages/" + item.Id, null));
                            if (result.Value<bool>("success"))
                            {
                                // The row leaves the list only after the server reports success;
                                // on failure or an exception it stays and a message is shown.
                                packageList.Remove(item);
                                return;
                            }

                            MessageBox.Show(result.Value<string>("error") ?? result.Value<string>("message") ?? "删除失败", "提示");
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("删除失败：" + ex.Message, "错误");
                        }
                    }
                    else
                    {
                        packageList.Remove(item);
                    }
                }
            }

            internal async Task SavePackagesAsync(int newProductId)
            {
                // Commits any row still being edited so that values typed into the grid are
                // included in this save.
                pkgGrid.CommitEdit(DataGridEditingUnit.Row, true);

                // The rows are stamped only when the editor had no product yet and a real id
                // arrives. For example, after a new product is created as 57, every row with
                // ProductId 0 becomes 57 so it can be POSTed.
                if (newProductId > 0 && productId <= 0)
                {
                    productId = newProductId;
                    foreach (var pkg in packageList)
                    {
                        pkg.ProductId = productId;
                    }
                }

                // 没填单位但填了其他内容的行会被跳过
                var skippedCount = packageList.Count(item =>
                    string.IsNullOrWhiteSpace(item.Unit) &&
                    (!string.IsNullOrWhiteSpace(item.Barcode) || item.PackagePrice != 0m || item.ConversionRate != 1m));
                // The store id is read once, so every row in this save uses the same store even if
                // the selection changes during the awaits below.
                var storeId = owner.SelectedStoreId;
                var errors = new List<string>();

                // Rows are saved one at a time. A failure on one row is recorded and the loop goes
                // on with the rest.
                foreach (var pkg in packageList)
                {
                    if (string.IsNullOrWhiteSpace(pkg.Unit))
                    {
                        // A row without a unit is never sent. It is counted in skippedCount only
                        // if its barcode, price or rate (a rate other than 1) was filled in; fully
                        // blank rows vanish silently.
                        continue;
                    }

                    try
                    {
                        var data = new Dictionary<string, object>
                        {
                            ["productId"] = pkg.ProductId,
                            ["packageBarcode"] = pkg.Barcode ?? "",
                            ["packageUnit"] = pkg.Unit,
                            ["conversionRate"] = pkg.ConversionRate,
                            ["packagePrice"] = pkg.PackagePrice,
                            ["costPrice"] = pkg.CostPrice,
                            ["memberPrice1"] = pkg.MemberPrice1,
                            ["memberPrice2"] = pkg.MemberPrice2,
                            ["memberPrice3"] = pkg.MemberPrice3,
                            ["wholesalePrice"] = pkg.WholesalePrice,
                            ["deliveryPrice"] = pkg.DeliveryPrice,
                            ["memberPrice4"] = pkg.MemberPrice4,
                            ["memberPrice5"] = pkg.MemberPrice5,
                            ["moreBarcodes"] = pkg.MoreBarcodes ?? "",
                            ["storeId"] = storeId
                        };

                        if (pkg.Id > 0)
                        {
                            var result = JObject.Parse(await ApiHelper.PutAsync("/api/packages/" + pkg.Id, data));
                            if (!result.Value<bool>("success"))
                            {
                                var error = result.Value<string>("error") ?? result.Value<string>("message") ?? "保存失败";
                                errors.Add(pkg.Unit + "：" + error);
                            }
                        }
                        else if (pkg.ProductId > 0)
                        {
                            var result = JObject.Parse(await ApiHelper.PostAsync("/api/products/" + pkg.ProductId + "/packages", data));
                            if (result.Value<bool>("success"))
                            {
                                // The new id is read from data.id. If that key is absent, the Id
                                // stays 0 and the next save POSTs the row again.
                                pkg.Id = ApiHelper.SafeGetInt(result, "data.id", 0);
                            }
                            else
                            {
                                var error = result.Value<string>("error") ?? result.Value<string>("message") ?? "保存失败";
                                errors.Add(pkg.Unit + "：" + error);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        errors.Add(pkg.Unit + "：" + ex.Message);
                    }
                }

                if (errors.Count > 0)
                {
                    // At most 8 failures are listed. For example, 11 failures show 8 lines plus a
                    // line saying 3 more were not saved.
                    var message = string.Join("\n", errors.Take(8).ToArray());
                    if (errors.Count > 8)
                    {
                        message += "\n…… 另有 " + (errors.Count - 8) + " 条未保存";
                    }

                    MessageBox.Show("以下包装保存失败：\n" + message, "提示");
                }

                if (skippedCount > 0)
                {
                    // This notice is shown separately, after any failure list.
                    MessageBox.Show("有 " + skippedCount + " 行包装因未填写单位被跳过（未保存）。包装行的条码可以留空，但单位必须填写。", "提示");
                }
            }

            internal async Task LoadPackagesAsync()
            {
                // With no product loaded, nothing is fetched and the current rows stay as they
                // are.
                if (product == null)
                {
                    return;
                }

                try
                {
                    var json = await ApiHelper.GetAsync("/api/products/" + product.Id + "/packages?storeId=" + owner.SelectedStoreId, 10000);
                    // A reply without a "data" array yields zero rows, which empties the list.
                    var rows = JObject.Parse(json)["data"] as JArray ?? new JArray();

                    // The list is cleared only after the reply has parsed, so a request or parse
                    // failure leaves the previous rows in place.
                    packageList.Clear();
                    foreach (JObject row in rows)
                    {
                        // Every row gets the same sharedUnitList instance as its unit choices.
                        packageList.Add(new PackageItemExtended
                        {
                            Id = ApiHelper.SafeGetInt(row, "id", 0),
                            ProductId = ApiHelper.SafeGetInt(row, "productId", 0),
                            Barcode = row.Value<string>("packageBarcode") ?? "",
                            Unit = row.Value<string>("packageUnit") ?? "",
                            ConversionRate = ApiHelper.SafeGetDecimal(row, "conversionRate", 0m),
                            PackagePrice = ApiHelper.SafeGetDecimal(row, "packagePrice", 0m),
                            CostPrice = ApiHelper.SafeGetDecimal(row, "costPrice", 0m),
                            MemberPrice1 = ApiHelper.SafeGetDecimal(row, "memberPrice1", 0m),
                            MemberPrice2 = ApiHelper.SafeGetDecimal(row, "memberPrice2", 0m),
                            MemberPrice3 = ApiHelper.SafeGetDecimal(row, "memberPrice3", 0m),
                            WholesalePrice = ApiHelper.SafeGetDecimal(row, "wholesalePrice", 0m),
                            DeliveryPrice = ApiHelper.SafeGetDecimal(row, "deliveryPrice", 0m),
                            MemberPrice4 = ApiHelper.SafeGetDecimal(row, "memberPrice4", 0m),
                            MemberPrice5 = ApiHelper.SafeGetDecimal(row, "memberPrice5", 0m),
                            MoreBarcodes = row.Value<string>("moreBarcodes") ?? "",
                            UnitList = sharedUnitList
                        });
                    }

                    pkgGrid.ItemsSource = packageList;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("加载包装列表失败：" + ex.Message, "错误");
                }
            }
        }
    }
}
