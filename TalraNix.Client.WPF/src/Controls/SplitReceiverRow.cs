/*
 * Plain data holders: one split receiver's settings, with role store and enabled set by default,
 * and a key and name pair for a level choice.
 */
namespace TalraNix.Client.WPF.Controls
{
    /// <summary>分账接收方行（v4.6.9）。</summary>
    public class SplitReceiverRow
    {
        public int StoreId { get; set; }
        public string Role { get; set; } = "store";
        public string ReceiverName { get; set; } = "";
        public string ReceiverNo { get; set; } = "";
        public bool Enabled { get; set; } = true;
        public string Remark { get; set; } = "";
    }

    /// <summary>档位选项。</summary>
    public class SplitRoleOption
    {
        public string Key { get; set; }
        public string Name { get; set; }
    }
}
