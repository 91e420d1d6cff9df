/*
 * Sets up the shared settlement list for wholesale customer receipts by passing the
 * wholesale_settlement key to its base class.
 */
namespace TalraNix.Client.WPF.Controls
{
    /// <summary>批发收款（customer_settlements + 核销明细 + 收款方式）：按客户收款并核销应收账单，可打印收款单。</summary>
    public class WholesaleSettlementControl : SettlementListControl
    {
        public WholesaleSettlementControl() : base("wholesale_settlement") { }
    }
}
