/*
 * Payable detail page that reuses the receivable detail page, passing the supplier picker, the
 * /api/suppliers list, a supplierId parameter and the payable-detail endpoint.
 */
namespace TalraNix.Client.WPF.Controls
{
    /// <summary>应付明细账：按供应商（可选门店、日期范围）列出应付发生额与余额；页面与应收明细账相同。</summary>
    public class PayableDetailControl : ReceivableDetailControl
    {
        public PayableDetailControl()
            : base("应付明细账", "供应商", new SupplierPickerBox(), "/api/suppliers", "supplierId", "/api/finance/payable-detail")
        {
        }
    }
}
