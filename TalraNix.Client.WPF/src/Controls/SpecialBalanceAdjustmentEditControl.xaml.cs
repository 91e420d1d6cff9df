/*
 * Form for creating a special-balance adjustment for one member. Picking a member in the member
 * box copies that member's id, name, code, phone and current special balance into fields and
 * refreshes the labels. Saving checks that a member is chosen and the amount is a non-zero number,
 * then posts them with the remark and current operator to the adjustments endpoint. The OnEditDone
 * callback reports the outcome: true after a successful save, false on Cancel or Escape. A failed
 * save leaves the form open.
 */
using System;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls;

public partial class SpecialBalanceAdjustmentEditControl : UserControl
{
    public Action<bool>? OnEditDone;
    private int _selectedMemberId = 0;
    private string _selectedMemberName = "";
    private string _selectedMemberCode = "";
    private string _selectedPhone = "";
    private double _currentSpecialBalance = 0;

    public SpecialBalanceAdjustmentEditControl()
    {
        InitializeComponent();
        MfbMember.SelectionChanged += MfbMember_SelectionChanged;
        // PreviewKeyDown sees keys before the child text boxes do, so Escape and F2 work from any
        // field. F2 is marked handled and calls the save handler directly.
        this.PreviewKeyDown += (s, e) =>
        {
            if (e.Key == Key.Escape) { OnEditDone?.Invoke(false); }
            // 「保存(F2)」按钮的快捷键
            else if (e.Key == Key.F2) { e.Handled = true; BtnSave_Click(this, new RoutedEventArgs()); }
        };
    }

    private void MfbMember_SelectionChanged()
    {
        _selectedMemberId = MfbMember.SelectedMemberId;
        _selectedMemberName = MfbMember.SelectedMemberName;
        // The card number is shown when present; an empty or null card number falls back to the
        // member code.
        _selectedMemberCode = !string.IsNullOrEmpty(MfbMember.SelectedMemberCardNo) ? MfbMember.SelectedMemberCardNo : MfbMember.SelectedMemberCode;
        _selectedPhone = MfbMember.SelectedPhone;
        _currentSpecialBalance = MfbMember.SelectedSpecialBalance;
        MemberName.Text = string.IsNullOrEmpty(_selectedMemberName) ? "-" : _selectedMemberName;
        MemberCode.Text = string.IsNullOrEmpty(_selectedMemberCode) ? "-" : _selectedMemberCode;
        // The balance gets two decimals, e.g. 1234.5 becomes "1,234.50 元", only when a real member
        // id (> 0) is selected.
        CurrentBalance.Text = _selectedMemberId > 0 ? $"{_currentSpecialBalance:N2} 元" : "-";
    }

    private async void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        // An id of 0 is the initial value and means no member has been picked yet.
        if (_selectedMemberId == 0)
        {
            System.Windows.MessageBox.Show("请选择会员！", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // Parsing follows the current culture. Zero is rejected but negatives pass, e.g. "-50", so
        // one amount field can raise or lower the balance.
        if (!double.TryParse(AdjustmentAmount.Text, out var adjustmentAmount) || adjustmentAmount == 0)
        {
            System.Windows.MessageBox.Show("请输入有效的调整金额！", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        try
        {
            var body = new
            {
                memberId = _selectedMemberId,
                adjustmentAmount = adjustmentAmount,
                remark = Remark.Text?.Trim() ?? "",
                operatorId = CurrentSession.UserId,
                operatorName = CurrentSession.DisplayName
            };
            var respJson = await ApiHelper.PostAsync("/api/special-balance-adjustments", body);
            var resp = JObject.Parse(respJson);
            // Only an explicit true counts as success; a missing "success" field goes to the error
            // branch.
            if (resp["success"]?.Value<bool>() == true)
            {
                System.Windows.MessageBox.Show("保存成功！", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                OnEditDone?.Invoke(true);
            }
            else
            {
                System.Windows.MessageBox.Show($"保存失败：{resp["error"]}", "错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"保存失败：{ex.Message}", "错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        OnEditDone?.Invoke(false);
    }

    public void ApplyTheme(bool isDark)
    {
    }
}
