/*
 * Lets an operator pick a member, enter a nonzero points change with a reason and remark, and post
 * it as a points adjustment. The member picker's SelectionChanged copies the chosen member into
 * private fields and the summary labels, and the save handler reads the member id from those
 * fields, so a member must be picked before saving. OnEditDone receives true only after the server
 * reports success, and false on Escape or Cancel.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 积分调整编辑器
    /// </summary>
    public partial class PointsAdjustmentEditControl : System.Windows.Controls.UserControl
    {
        public Action<bool> OnEditDone;
        private int _selectedMemberId = 0;
        private string _selectedMemberName = "";
        private string _selectedMemberCode = "";
        private string _selectedPhone = "";
        private double _currentPoints = 0;
        /// <summary>
        /// Set only after validation passes and cleared in the finally block, so neither a rejected
        /// input nor a failed request leaves saving blocked.
        /// </summary>
        private bool _saving;   // a save is in progress; a second click is ignored until it ends

        public PointsAdjustmentEditControl()
        {
            InitializeComponent();
            MfbMember.SelectionChanged += MfbMember_SelectionChanged;
            // PreviewKeyDown tunnels, so this control sees Escape before the focused child input
            // does.
            PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape)
                    OnEditDone?.Invoke(false);
            };
        }

        private void MfbMember_SelectionChanged()
        {
            _selectedMemberId = MfbMember.SelectedMemberId;
            _selectedMemberName = MfbMember.SelectedMemberName;
            // The card number is shown as the code when present; the member code is the fallback
            // when it is null or empty.
            _selectedMemberCode = !string.IsNullOrEmpty(MfbMember.SelectedMemberCardNo) ? MfbMember.SelectedMemberCardNo : MfbMember.SelectedMemberCode;
            _selectedPhone = MfbMember.SelectedPhone;
            _currentPoints = MfbMember.SelectedPoints;

            MemberName.Text = string.IsNullOrEmpty(_selectedMemberName) ? "-" : _selectedMemberName;
            MemberCode.Text = string.IsNullOrEmpty(_selectedMemberCode) ? "-" : _selectedMemberCode;
            // Points are shown only once a member id above zero is set; N0 formats the value
            // without decimals.
            CurrentPoints.Text = _selectedMemberId > 0 ? $"{_currentPoints:N0}" : "-";
        }

        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            if (_saving) return;
            if (_selectedMemberId == 0)
            {
                MessageBox.Show("请选择会员！", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Parsing uses the current culture; zero is rejected, while a negative value such as
            // -50 passes and is sent unchanged as adjustment_points.
            if (!double.TryParse(AdjustmentPoints.Text, out double points) || points == 0)
            {
                MessageBox.Show("请输入有效的调整积分！", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _saving = true;
            try
            {
                string reason = (CmbReason.Text ?? "").Trim();
                string extraRemark = Remark.Text?.Trim() ?? "";
                // Reason A with remark B gives A：B (full-width colon); an empty remark leaves just
                // the reason, an empty reason just the remark, and both empty give an empty
                // string.
                string finalRemark = string.IsNullOrEmpty(extraRemark)
                    ? reason
                    : (string.IsNullOrEmpty(reason) ? extraRemark : reason + "：" + extraRemark);

                var req = new
                {
                    member_id = _selectedMemberId,
                    adjustment_points = points,
                    remark = finalRemark,
                    operator_id = CurrentSession.UserId,
                    @operator = CurrentSession.DisplayName
                };

                var httpResponse = await ApiHelper.PostAsync("/api/points-adjustments", req);
                var response = JObject.Parse(httpResponse);

                // The flag is compared with true, so a reply without a success field counts as a
                // failure and shows the error field, which may be blank.
                if (response["success"]?.Value<bool>() == true)
                {
                    System.Windows.MessageBox.Show("保存成功！", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    OnEditDone?.Invoke(true);
                }
                else
                {
                    System.Windows.MessageBox.Show("保存失败：" + response["error"]?.ToString(), "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("保存失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _saving = false;
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            OnEditDone?.Invoke(false);
        }

        /// <summary>
        /// 应用主题颜色
        /// </summary>
        public void ApplyTheme(bool isDark)
        {
        }
    }
}
