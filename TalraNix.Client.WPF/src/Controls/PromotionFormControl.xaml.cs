/*
 * Builds a WPF form for creating or editing a promotion. On load it fills the member-category
 * combo and, when given a positive id, copies that promotion's fields and product rows from the
 * API into the controls. The user picks a promotion type and builds a product list. Save validates
 * the form, checks each product against other promotions, and sends everything as one JSON body.
 * Product rows live in _items, which is bound to ItemsGrid, and each change to that list is
 * followed by UpdateItemCount. The host learns the outcome only through OnEditDone: true after a
 * save, false on Escape or Cancel.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Controls
{
	/// <summary>
	/// 促销单编辑表单
	/// </summary>
	public partial class PromotionFormControl : UserControl
	{
		// ===== 回调 =====
		public Action<bool> OnEditDone; // true=保存成功, false=取消

		// ===== 编辑模式 =====
		private int _editId = 0;
		/// <summary>
		/// The interactive add paths check ProductId before adding, so they keep at most one row
		/// per product; rows loaded from the server are added without that check.
		/// </summary>
		private ObservableCollection<ProductItem> _items = new ObservableCollection<ProductItem>();

		/// <summary>
		/// An editId of 0 means a new promotion that is POSTed; a positive id loads that record on
		/// Loaded and is PUT back on save.
		/// </summary>
		public PromotionFormControl(int editId = 0)
		{
			InitializeComponent();
			_editId = editId;
			// Because the grid is bound to the observable collection, adds and removes appear
			// without a refresh, and PromoPrice edits appear through ProductItem's change
			// notification.
			ItemsGrid.ItemsSource = _items;

			this.Loaded += PromotionFormControl_Loaded;
			// PreviewKeyDown tunnels down from this control, so Escape cancels even while a child
			// text box has focus; the key is not marked handled and no confirmation is asked.
			this.PreviewKeyDown += (s, e) =>
			{
				if (e.Key == Key.Escape)
					OnEditDone?.Invoke(false);
			};
		}

		// ===== 加载 =====
		private async void PromotionFormControl_Loaded(object sender, RoutedEventArgs e)
		{
			ApplyTheme(MainWindow.CurrentIsDarkMode);

			try
			{
				// 加载会员类别
				try
				{
					// Errors here are swallowed so edit loading still runs. If the request or
					// parse throws before Clear, the combo keeps whatever items it already had,
					// possibly none.
					string catJson = await ApiHelper.GetAsync("/api/member-categories");
					var catObj = JObject.Parse(catJson);
					var catList = catObj["data"] as JArray;
					CbMemberCategory.Items.Clear();
					// Id 0 is the all-members choice; saving with it selected sends
					// memberCategoryId 0.
					CbMemberCategory.Items.Add(new { Id = 0, Name = "所有会员" });
					if (catList != null)
					{
						foreach (var c in catList)
						{
							int catId = ApiHelper.SafeGetInt(c, "id", 0);
							string catName = c.Value<string>("name") ?? "";
							// The entries are anonymous objects, so later code reads Id and Name
							// back by reflection.
							CbMemberCategory.Items.Add(new { Id = catId, Name = catName });
						}
					}
					CbMemberCategory.SelectedIndex = 0;
				}
				catch { }

				// 编辑模式：加载数据
				if (_editId > 0)
				{
					try
					{
						string json = await ApiHelper.GetAsync($"/api/promotions/{_editId}");
						var obj = JObject.Parse(json);
						// Only a response with success true fills the form; any other reply leaves
						// the fields blank and shows no message.
						if (obj["success"]?.Value<bool>() == true)
						{
							var data = obj["data"] as JObject;
							if (data != null)
							{
								TxtName.Text = data.Value<string>("name") ?? "";
								TxtRemark.Text = data.Value<string>("remark") ?? "";
								// A missing date falls back to today. An unparseable string makes
								// DateTime.Parse throw, which the catch below reports.
								DpStart.SelectedDate = DateTime.Parse(data.Value<string>("startDate") ?? DateTime.Today.ToString("yyyy-MM-dd"));
								DpEnd.SelectedDate = DateTime.Parse(data.Value<string>("endDate") ?? DateTime.Today.ToString("yyyy-MM-dd"));
								TxtStartTime.Text = data.Value<string>("startTime") ?? "00:00";
								TxtEndTime.Text = data.Value<string>("endTime") ?? "23:59";

								// Weekdays are stored comma-separated as "1" to "7"; a missing
								// value means all seven. For example, "1, 3" trims to ["1","3"]
								// and checks only Chk1 and Chk3.
								var days = (data.Value<string>("weekdays") ?? "1,2,3,4,5,6,7").Split(',').Select(d => d.Trim()).ToList();
								Chk1.IsChecked = days.Contains("1");
								Chk2.IsChecked = days.Contains("2");
								Chk3.IsChecked = days.Contains("3");
								Chk4.IsChecked = days.Contains("4");
								Chk5.IsChecked = days.Contains("5");
								Chk6.IsChecked = days.Contains("6");
								Chk7.IsChecked = days.Contains("7");

								// 会员类别
								int memberCatId = Convert.ToInt32(data["memberCategoryId"] ?? 0);
								// When category loading failed and left the combo empty, the saved
								// category is added as its only entry so the loop below can still
								// select it.
								if (CbMemberCategory.Items.Count == 0)
									CbMemberCategory.Items.Add(new { Id = memberCatId, Name = data.Value<string>("memberCategoryName") ?? "所有会员" });
								for (int i = 0; i < CbMemberCategory.Items.Count; i++)
								{
									var item = CbMemberCategory.Items[i];
									var idProp = item.GetType().GetProperty("Id");
									// Entries are matched on their Id property; if none matches,
									// the earlier selection stays.
									if (idProp != null && (int)idProp.GetValue(item) == memberCatId)
									{
										CbMemberCategory.SelectedIndex = i;
										break;
									}
								}

								// 促销类型
									SelectPromoType(data.Value<string>("promoType") ?? "price");

									// 加载各类型的促销参数
									TxtDiscountRate.Text = (data.Value<double?>("discountRate") ?? 100).ToString("0.##");

									// Parameters for every type are loaded regardless of the saved
									// type, so switching type in the form shows the stored values.
									TxtThresholdQty.Text = (data.Value<double?>("thresholdQty") ?? 0).ToString("0.##");
								TxtReduceAmount.Text = (data.Value<double?>("reduceAmount") ?? 0).ToString("0.##");

									// One stored maxTimes fills both the full-reduction and the
									// optional panels; save reads the box that belongs to the
									// chosen type.
									int maxTimes = data.Value<int?>("maxTimes") ?? 1;
									TxtMaxTimes1.Text = maxTimes.ToString();
									TxtMaxTimes2.Text = maxTimes.ToString();

								TxtPickCount.Text = (data.Value<double?>("pickCount") ?? 0).ToString("0.##");
								TxtPickPrice.Text = (data.Value<double?>("pickPrice") ?? 0).ToString("0.##");

								// 加载商品
								var items = data["items"] as JArray;
								if (items != null)
								{
									foreach (JObject item in items)
									{
										_items.Add(new ProductItem
										{
											ProductId = ApiHelper.SafeGetInt(item, "productId", 0),
											ProductName = item.Value<string>("productName") ?? "",
											Barcode = item.Value<string>("barcode") ?? "",
											OriginalPrice = item.Value<double?>("originalPrice") ?? 0,
											PromoPrice = item.Value<double?>("promoPrice") ?? 0
										});
									}
								}

								// Called once after the loop rather than per row.
								UpdateItemCount();
							}
						}
					}
					catch (Exception ex)
					{
						// Any failure in parsing or filling the edit data lands here; rows added
						// before the failure stay in the list.
						MessageBox.Show("加载促销单失败：" + ex.Message, "错误");
					}
				}
				else
				{
					// Without this, a new form would not have its parameter panels set to match
					// the selected type.
					SelectPromoType("price");
				}
			}
			catch { }
		}

		// ===== 促销类型切换 =====
		private string SelectedPromoType
		{
			get
			{
				// Type codes come from each ComboBoxItem's Tag; with nothing selected the form
				// treats the type as "price".
				var sel = CbPromoType.SelectedItem as ComboBoxItem;
				return sel?.Tag?.ToString() ?? "price";
			}
		}

		private void CbPromoType_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			UpdatePromoTypePanels();
		}

		private void UpdatePromoTypePanels()
		{
			// SelectionChanged can fire while InitializeComponent is still building the tree,
			// before these fields are assigned; the guard skips that call.
			if (PanelDiscount == null || PanelFullReduction == null || PanelOptional == null) return;
			var type = SelectedPromoType;
			// The "price" type shows none of the three panels, since its values come from the
			// product rows.
			PanelDiscount.Visibility = type == "discount" ? Visibility.Visible : Visibility.Collapsed;
			PanelFullReduction.Visibility = type == "full_reduction" ? Visibility.Visible : Visibility.Collapsed;
			PanelOptional.Visibility = type == "optional" ? Visibility.Visible : Visibility.Collapsed;
		}

		private void SelectPromoType(string type)
		{
			for (int i = 0; i < CbPromoType.Items.Count; i++)
			{
				if ((CbPromoType.Items[i] as ComboBoxItem)?.Tag?.ToString() == type)
				{
					// Setting SelectedIndex to the index already selected raises no
					// SelectionChanged, so the panels are updated explicitly here.
					CbPromoType.SelectedIndex = i;
					UpdatePromoTypePanels();
					return;
				}
			}
			// An unknown type code falls back to the first combo item.
			CbPromoType.SelectedIndex = 0;
			UpdatePromoTypePanels();
		}

		// ===== 商品搜索 =====
		private async void TxtSearchProduct_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
				await SearchAndAddProduct(TxtSearchProduct.Text.Trim());
		}

		private async void BtnSearchProduct_Click(object sender, RoutedEventArgs e)
		{
			await SearchAndAddProduct(TxtSearchProduct.Text.Trim());
		}

		/// <summary>
		/// A single search hit is added directly, while several hits open ProductSelectDialog; no
		/// hits only shows a message.
		/// </summary>
		private async System.Threading.Tasks.Task SearchAndAddProduct(string keyword)
		{
			if (string.IsNullOrEmpty(keyword)) return;
			try
			{
				// Only the first page of at most 10 matches is requested, and its count picks the
				// path below.
				string json = await ApiHelper.GetAsync($"/api/products?keyword={Uri.EscapeDataString(keyword)}&page=1&pageSize=10");
				var obj = JObject.Parse(json);
				var products = obj["data"] as JArray;
				if (products == null || products.Count == 0)
				{
					MessageBox.Show("未找到匹配的商品", "提示");
					return;
				}
				if (products.Count == 1)
				{
					var p = products[0];
					int prodId = ApiHelper.SafeGetInt(p, "id", 0);
					// 检查是否已添加
					if (_items.Any(x => x.ProductId == prodId))
					{ MessageBox.Show("该商品已在列表中", "提示"); return; }
					// New rows start with the promo price equal to the list price until the user
					// or a batch action changes it.
					_items.Add(new ProductItem
					{
						ProductId = prodId,
						ProductName = p.Value<string>("name") ?? "",
						Barcode = p.Value<string>("barcode") ?? "",
						OriginalPrice = p.Value<double?>("price") ?? 0,
						PromoPrice = p.Value<double?>("price") ?? 0
					});
					UpdateItemCount();
					// The box is cleared and refocused so the next keyword or scan can be entered
					// at once.
					TxtSearchProduct.Text = "";
					TxtSearchProduct.Focus();
				}
				else
				{
					// 多条结果 - 弹窗选择
					var dlg = new ProductSelectDialog();
					if (dlg.ShowDialog() == true && dlg.SelectedProduct != null)
					{
						var prod = dlg.SelectedProduct;
						// A product already in the list is skipped here without a message, unlike
						// BtnAddProduct_Click.
						if (!_items.Any(x => x.ProductId == prod.Id))
						{
							_items.Add(new ProductItem
							{
								ProductId = prod.Id,
								ProductName = prod.Name,
								Barcode = prod.Barcode,
								OriginalPrice = prod.Price,
								PromoPrice = prod.Price
							});
							UpdateItemCount();
						}
					}
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show("搜索失败：" + ex.Message, "错误");
			}
		}

		// ===== 添加商品（弹窗选择）=====
		private void BtnAddProduct_Click(object sender, RoutedEventArgs e)
		{
			var dlg = new ProductSelectDialog();
			if (dlg.ShowDialog() == true && dlg.SelectedProduct != null)
			{
				var prod = dlg.SelectedProduct;
				if (!_items.Any(x => x.ProductId == prod.Id))
				{
					_items.Add(new ProductItem
					{
						ProductId = prod.Id,
						ProductName = prod.Name,
						Barcode = prod.Barcode,
						OriginalPrice = prod.Price,
						PromoPrice = prod.Price
					});
					UpdateItemCount();
				}
				else
				{ MessageBox.Show("该商品已在列表中", "提示"); }
			}
		}

		// ===== 批量设置 =====
		private void BtnBatchPrice_Click(object sender, RoutedEventArgs e)
		{
			// Batch actions overwrite the promo price of every row.
			if (_items.Count == 0) { MessageBox.Show("请先添加商品", "提示"); return; }
			if (!double.TryParse(TxtBatchPrice.Text, out double price)) { MessageBox.Show("请输入有效的促销价", "提示"); return; }
			// The PromoPrice setter raises PropertyChanged, so the grid cells update.
			foreach (var item in _items) item.PromoPrice = price;
		}

		private void BtnBatchDiscount_Click(object sender, RoutedEventArgs e)
		{
			if (_items.Count == 0) { MessageBox.Show("请先添加商品", "提示"); return; }
			if (!double.TryParse(TxtBatchDiscount.Text, out double discount)) { MessageBox.Show("请输入有效的折扣", "提示"); return; }
			// The discount is a percentage of the list price, rounded to cents: a list price of
			// 12.50 at 80 gives 12.5 × 80 / 100 = 10.00.
			foreach (var item in _items) item.PromoPrice = Math.Round(item.OriginalPrice * discount / 100.0, 2);
		}

		// ===== 移除商品 =====
		private void BtnRemoveProduct_Click(object sender, RoutedEventArgs e)
		{
			var btn = sender as Button;
			// The clicked button's Tag carries the row's product id; the first row with that id is
			// removed.
			int productId = Convert.ToInt32(btn.Tag);
			var item = _items.FirstOrDefault(x => x.ProductId == productId);
			if (item != null)
			{
				_items.Remove(item);
				UpdateItemCount();
			}
		}

		// ===== 计数 =====
		private void UpdateItemCount()
		{
			TxtItemCount.Text = $"共 {_items.Count} 个商品";
		}

		// ===== 保存 =====
		private void BtnCancel_Click(object sender, RoutedEventArgs e)
		{
			OnEditDone?.Invoke(false);
		}

		private async void BtnSave_Click(object sender, RoutedEventArgs e)
		{
			// Checks run in this order, and the first failing one stops the save.
			if (string.IsNullOrWhiteSpace(TxtName.Text)) { MessageBox.Show("请输入促销名称", "提示"); return; }
			if (_items.Count == 0) { MessageBox.Show("请至少添加一个商品", "提示"); return; }
			if (DpStart.SelectedDate == null || DpEnd.SelectedDate == null) { MessageBox.Show("请选择开始和结束日期", "提示"); return; }

			// 检查商品是否已在其他促销单中
			int excludeId = _editId > 0 ? _editId : 0;
			// One check request is sent per product, in sequence. When editing, the record's own
			// id is excluded so it does not conflict with itself. The first product reported as in
			// another promotion aborts the save, while a failed check request is ignored and the
			// product is treated as free.
			foreach (var item in _items)
			{
				try
				{
					string checkJson = await ApiHelper.GetAsync($"/api/promotions/check-product?productId={item.ProductId}&excludeId={excludeId}");
					var checkObj = JObject.Parse(checkJson);
					if (checkObj["inPromotion"]?.Value<bool>() == true)
					{
						MessageBox.Show($"商品「{item.ProductName}」已在其他促销单中", "提示");
						return;
					}
				}
				catch { }
			}

			// 组装 JSON
				object catItem = CbMemberCategory.SelectedItem;
				// These defaults are sent when no category is selected.
				int memberCatId = 0;
				string memberCatName = "所有会员";
				if (catItem != null)
				{
					var idProp = catItem.GetType().GetProperty("Id");
					var nameProp = catItem.GetType().GetProperty("Name");
					if (idProp != null) memberCatId = (int)idProp.GetValue(catItem);
					if (nameProp != null) memberCatName = nameProp.GetValue(catItem)?.ToString() ?? "所有会员";
				}

			// Weekdays are rebuilt in ascending order; with none checked an empty string is sent.
			var days = new List<string>();
			if (Chk1.IsChecked == true) days.Add("1");
			if (Chk2.IsChecked == true) days.Add("2");
			if (Chk3.IsChecked == true) days.Add("3");
			if (Chk4.IsChecked == true) days.Add("4");
			if (Chk5.IsChecked == true) days.Add("5");
			if (Chk6.IsChecked == true) days.Add("6");
			if (Chk7.IsChecked == true) days.Add("7");

			string promoType = SelectedPromoType;
			// Every parameter is always sent, and those that do not apply to the chosen type keep
			// these defaults.
			double discountRate = 100;
			double specialPrice = 0;
			double thresholdQty = 0;
			double reduceAmount = 0;
			double pickCount = 0;
			double pickPrice = 0;
			int maxTimes = 1;

			// Only the first row sets the header values: list price 20 and promo price 15 give
			// discountRate 15 / 20 × 100 = 75.0 and specialPrice 15, and a list price of 0 gives
			// 100.
			if (promoType == "price")
			{
				// 价格促销：取第一个商品的特价
				double atPrice = _items.Count > 0 ? _items[0].PromoPrice : 0;
				double original = _items.Count > 0 ? _items[0].OriginalPrice : 0;
				discountRate = original > 0 ? Math.Round(atPrice / original * 100, 1) : 100;
				specialPrice = atPrice;
			}
			else if (promoType == "discount")
			{
				// The rate must be above 0 and at most 100, on the same percentage scale as the
				// batch discount.
				if (!double.TryParse(TxtDiscountRate.Text, out discountRate) || discountRate <= 0 || discountRate > 100)
				{ MessageBox.Show("请输入有效的折扣率（大于0、不超过100）", "提示"); return; }
			}
			else if (promoType == "full_reduction")
			{
				// For full reduction, the threshold and the amount must be positive, and maxTimes
				// is read from TxtMaxTimes1 and must be at least 1.
				if (!double.TryParse(TxtThresholdQty.Text, out thresholdQty) || thresholdQty <= 0)
				{ MessageBox.Show("请输入「每满」的数量", "提示"); return; }
				if (!double.TryParse(TxtReduceAmount.Text, out reduceAmount) || reduceAmount <= 0)
				{ MessageBox.Show("请输入「减」的金额", "提示"); return; }
				if (!int.TryParse(TxtMaxTimes1.Text, out maxTimes) || maxTimes < 1)
				{ MessageBox.Show("请输入「最多叠加」的次数（至少1次）", "提示"); return; }
			}
			else
			{
				// Any other type code lands here; it requires a positive pick count and pick
				// price, and reads maxTimes from TxtMaxTimes2.
				if (!double.TryParse(TxtPickCount.Text, out pickCount) || pickCount <= 0)
				{ MessageBox.Show("请输入「任选」的件数", "提示"); return; }
				if (!double.TryParse(TxtPickPrice.Text, out pickPrice) || pickPrice <= 0)
				{ MessageBox.Show("请输入「组合价」的金额", "提示"); return; }
				if (!int.TryParse(TxtMaxTimes2.Text, out maxTimes) || maxTimes < 1)
				{ MessageBox.Show("请输入「最多叠加」的次数（至少1次）", "提示"); return; }
			}

			// Dates use the same yyyy-MM-dd form that the load path parses, and the items carry
			// both prices for each row.
			var body = new JObject
			{
				["name"] = TxtName.Text.Trim(),
				["promoType"] = promoType,
				["discountRate"] = discountRate,
				["specialPrice"] = specialPrice,
				["thresholdQty"] = thresholdQty,
				["reduceAmount"] = reduceAmount,
				["maxTimes"] = maxTimes,
				["pickCount"] = pickCount,
				["pickPrice"] = pickPrice,
				["startDate"] = DpStart.SelectedDate.Value.ToString("yyyy-MM-dd"),
				["endDate"] = DpEnd.SelectedDate.Value.ToString("yyyy-MM-dd"),
				["weekdays"] = string.Join(",", days),
				["startTime"] = TxtStartTime.Text,
				["endTime"] = TxtEndTime.Text,
				["memberCategoryId"] = memberCatId,
				["memberCategoryName"] = memberCatName,
				["remark"] = TxtRemark.Text,
				["items"] = JArray.FromObject(_items.Select(x => new
				{
					productId = x.ProductId,
					productName = x.ProductName,
					barcode = x.Barcode,
					originalPrice = x.OriginalPrice,
					promoPrice = x.PromoPrice
				}).ToList())
			};

			try
			{
				// The response body is not inspected: OnEditDone(true) fires whenever the request
				// completes without an exception.
				if (_editId > 0)
					await ApiHelper.PutAsync($"/api/promotions/{_editId}", body.ToString());
				else
					await ApiHelper.PostAsync("/api/promotions", body.ToString());

				OnEditDone?.Invoke(true);
			}
			catch (Exception ex)
			{
				// On failure the form stays open with its input intact, so the user can retry.
				MessageBox.Show("保存失败：" + ex.Message, "错误");
			}
		}

		// ===== 主题 =====
		public void ApplyTheme(bool isDark)
		{
		}

		// ===== 内部类 =====
		public class ProductItem : INotifyPropertyChanged
		{
			/// <summary>
			/// Only PromoPrice raises this event, since it is the one property that batch actions
			/// and grid edits change after a row is created.
			/// </summary>
			public event PropertyChangedEventHandler PropertyChanged;
			private double _promoPrice;
			public int ProductId { get; set; }
			public string ProductName { get; set; }
			public string Barcode { get; set; }
			public double OriginalPrice { get; set; }
			public double PromoPrice
			{
				get { return _promoPrice; }
				set { _promoPrice = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PromoPrice))); }
			}
		}
	}
}
