/*
 * Shows the parked orders the caller passes in and lets the user take one back or delete one after
 * confirming. Selecting a row enables the take and delete buttons. A double-click or the take
 * button stores that row in SelectedOrder and closes with DialogResult true. Deleting awaits
 * ParkedOrderStore.RemoveAsync with the row's DbId, then drops the row from the shared list and
 * rebuilds the grid.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TalraNix.Client.WPF.Services;
using TalraNix.Client.WPF.Views;

namespace TalraNix.Client.WPF.Dialogs
{
    /// <summary>
    /// 挂单列表（老板要求：可以暂存，恢复，双击恢复）：
    /// 选中一笔 → 双击恢复 / 点「恢复到销售台」，销售台把挂单商品追加回当前单；
    /// 「删除」确认后删掉这笔挂单。
    /// </summary>
    public partial class ParkedOrderDialog : Window
    {
        /// <summary>
        /// Holds the caller's own list rather than a copy, unless null was passed. Rows deleted
        /// here are therefore also gone from the list the caller still holds.
        /// </summary>
        private readonly List<ParkedOrder> _orders;

        /// <summary>点了「恢复到销售台」的那笔挂单</summary>
        public ParkedOrder SelectedOrder { get; private set; }

        public ParkedOrderDialog(List<ParkedOrder> orders)
        {
            InitializeComponent();
            _orders = orders ?? new List<ParkedOrder>();
            RefreshList();
        }

        private void RefreshList()
        {
            // Clearing ItemsSource first makes the grid re-read the list. A plain List raises no
            // change notice when a row is removed.
            OrderGrid.ItemsSource = null;
            OrderGrid.ItemsSource = _orders;
            EmptyHint.Visibility = _orders.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Rebinding clears the selection, so both buttons start disabled until
            // SelectionChanged runs again.
            BtnTake.IsEnabled = false;
            BtnDelete.IsEnabled = false;
        }

        private void OrderGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var has = OrderGrid.SelectedItem is ParkedOrder;
            BtnTake.IsEnabled = has;
            BtnDelete.IsEnabled = has;
        }

        private void OrderGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (OrderGrid.SelectedItem is ParkedOrder) TakeSelected();
        }

        private void BtnTake_Click(object sender, RoutedEventArgs e)
        {
            TakeSelected();
        }

        private void TakeSelected()
        {
            if (!(OrderGrid.SelectedItem is ParkedOrder order)) return;
            SelectedOrder = order;
            DialogResult = true;
            Close();
        }

        private async void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (!(OrderGrid.SelectedItem is ParkedOrder order)) return;
            var ok = ModernMessageBox.ShowYesNo(
                "确定删除这笔挂单吗？\n" + order.CreatedAt + "  " + order.ItemCountText + "  " + order.AmountText + "\n删除后无法恢复。",
                "删除挂单",
                ModernMessageBox.MsgBoxType.Warning, this);
            // Only an explicit true from the message box goes on to delete. Any other result
            // leaves the order untouched.
            if (ok != true) return;
            // The stored order is removed before the in-memory row. If RemoveAsync throws, the row
            // stays in the list and on screen.
            await ParkedOrderStore.RemoveAsync(order.DbId);
            _orders.Remove(order);
            RefreshList();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
