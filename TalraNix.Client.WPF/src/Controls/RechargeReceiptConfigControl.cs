using System.Windows;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 充值小票格式设置。
    /// 设计反馈：「充值过程中产生过的数据都能设置是否打印」——销售与充值共享一份
    /// <see cref="ReceiptConfigControl"/> 实现，这里只声明是充值路径（配置键 recharge_receipt_config）。
    /// </summary>
    public class RechargeReceiptConfigControl : ReceiptConfigControl
    {
        /// <summary>
        /// Set before Loaded, so titles, fields and ConfigKey take the recharge path.
        /// </summary>
        public RechargeReceiptConfigControl() { IsRecharge = true; }
    }
}
