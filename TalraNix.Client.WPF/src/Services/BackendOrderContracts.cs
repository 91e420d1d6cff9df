/*
 * Declares what backend order editors expose to their row controls and the host window. That
 * covers the current store, edit and close state, revision counters, and a begin/end pair that
 * brackets row operations.
 */
using System;

namespace TalraNix.Client.WPF.Services
{
    /// <summary>按门店取价/取库存的单据编辑页：行控件读取当前门店。</summary>
    public interface IStoreScopedEditor
    {
        int StoreId { get; }
    }

    /// <summary>后台单据编辑页与其行控件、主窗口关闭标签之间的约定。</summary>
    public interface IBackendOrderContext : IDisposable
    {
        bool CanClose { get; }
        bool CanEdit { get; }
        bool IsActive { get; }
        int StoreId { get; }
        int StoreRevision { get; }
        int ViewRevision { get; }
        bool TryBeginRowOperation();
        void EndRowOperation();
    }
}
