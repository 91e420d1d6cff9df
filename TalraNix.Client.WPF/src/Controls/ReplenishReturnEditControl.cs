namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 补货退货单编辑页：与补货单同一套表头/明细（ReplenishOrderEditControl），
    /// 退货门店 + 原补货单号，保存到 /api/replenish/returns。
    /// 继承补货单编辑页，ReplenishRowControl 按祖先类型找到的宿主即为本页。
    /// </summary>
    public class ReplenishReturnEditControl : ReplenishOrderEditControl
    {
        public ReplenishReturnEditControl(int id, bool readOnly) : base(true, id, readOnly) { }
    }
}
