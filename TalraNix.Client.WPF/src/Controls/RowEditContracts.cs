using System.Windows;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>行宿主：行上的「插入行 / 上移 / 下移」按钮通过 RowHostHelper.FindHost 找到它。</summary>
    public interface IRowEditHost
    {
        void InsertRowAfter(FrameworkElement row);
        void MoveRow(FrameworkElement row, int offset);
    }

    /// <summary>采购类单据（采购/退货/批发）编辑页对 PurchaseRowControl 提供的回调。页码从 0 开始。</summary>
    public interface IPurchaseEditParent
    {
        void DeleteRow(PurchaseRowControl rowCtrl);
        void FocusPriceOf(PurchaseItemLine line);
        void FocusSupplier();
        bool IsSupplierSelected();
        void UpdateTotal();
        /// <summary>
        /// Page numbers count from 0, so the default asks for the first page. SaleOrderControl's
        /// pager counts from 1 instead.
        /// </summary>
        void LoadDefaultProducts(PurchaseRowControl rowCtrl, int page = 0);
        void OnEnterFromAmount(PurchaseItemLine line);
        void OnEnterFromPrice(PurchaseItemLine line);
        void OnLineFilled(PurchaseItemLine line);
        /// <summary>
        /// This has no default, so callers pass the 0-based page themselves.
        /// </summary>
        void SearchProductsForRow(PurchaseItemLine line, string keyword, int page);
    }

    /// <summary>调整单编辑页对 AdjustmentRowControl 提供的回调。</summary>
    public interface IAdjustmentEditParent
    {
        void DeleteRow(AdjustmentRowControl rowCtrl);
        void LoadDefaultProductsForRow(AdjustmentRowControl rowCtrl, int page);
        void OnEnterFromQuantity(AdjustmentItemLine line);
        void OnEnterFromRemark(AdjustmentItemLine line);
        void OnLineFilled(AdjustmentItemLine line);
        void SearchProductsForRow(AdjustmentItemLine line, string keyword, int page);
    }

    /// <summary>报损单编辑页对 DamageRowControl 提供的回调。</summary>
    public interface IDamageEditParent
    {
        void AddNewRowIfNeeded(DamageRowControl currentRow);
        void DeleteRow(DamageRowControl row);
    }
}
