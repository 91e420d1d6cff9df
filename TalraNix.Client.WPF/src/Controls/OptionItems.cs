namespace TalraNix.Client.WPF.Controls
{
    /// <summary>门店下拉项（Id + Name），与 IdName 同形。</summary>
    public class StoreListItem : IdName { }

    /// <summary>门店筛选项（Id + Name），与 IdName 同形。</summary>
    public class StoreOption : IdName { }

    /// <summary>品牌筛选项（Id + Name），与 IdName 同形。</summary>
    public class BrandOption : IdName { }

    /// <summary>批发开单的客户选项：批发客户资料的同一行。</summary>
    public class WholesaleCustomerOption : WholesaleCustomerItem { }

    /// <summary>帐号管理列表的一行。</summary>
    public class AccountItem
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public string Username { get; set; }
        public string DisplayName { get; set; }
        public string Role { get; set; }
        public string Status { get; set; }
        public int StoreId { get; set; }
        public string StoreName { get; set; }
    }

    /// <summary>商品列表列的显示/宽度配置（按列头存取）。</summary>
    public class ColumnConfig
    {
        public string Key { get; set; }
        public bool Visible { get; set; }
        public double Width { get; set; }
    }
}
