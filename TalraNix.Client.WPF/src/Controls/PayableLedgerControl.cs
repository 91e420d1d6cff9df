namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 应付总账 — 每供应商：期初 / 本期增加 / 本期减少 / 期末
    /// 数据来源 GET /api/finance/payable-ledger；页面与应收总账相同，往来方换成供应商。
    /// </summary>
    public class PayableLedgerControl : ReceivableLedgerControl
    {
        public PayableLedgerControl()
            : base("应付总账", "供应商", new SupplierPickerBox(), "/api/suppliers", "supplierId", "/api/finance/payable-ledger")
        {
        }
    }
}
