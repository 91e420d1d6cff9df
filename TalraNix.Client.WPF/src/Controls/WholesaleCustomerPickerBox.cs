namespace TalraNix.Client.WPF.Controls
{
    /// <summary>批发客户选择：与供应商选择框同一控件（输入框 + 下拉，按输入匹配）。</summary>
    public class WholesaleCustomerPickerBox : SupplierPickerBox { }
}
