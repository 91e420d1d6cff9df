using System;
using System.Windows.Controls;
using System.Windows.Media;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>组合（分笔）收款中的一笔：支付方式编码、名称、金额</summary>
    public class ComboPayEntry
    {
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public decimal Amount { get; set; }
    }

    /// <summary>整单改价/折扣分摊前，某一行的价格、折扣率、折扣金额快照（恢复用）</summary>
    public class CartLineBackup
    {
        public CartItem Item { get; set; }
        public decimal Price { get; set; }
        public decimal Rate { get; set; }
        public decimal DiscAmount { get; set; }
    }

    /// <summary>打印小票用的会员快照（在主线程采集，交给打印线程）</summary>
    public class ReceiptMemberSnapshot
    {
        public bool HasMember { get; set; }
        public string Name { get; set; } = "";
        public string Code { get; set; } = "";
        public string Phone { get; set; } = "";
        public decimal Balance { get; set; }
        public decimal PointsUsed { get; set; }
    }

    public partial class CashierControl : UserControl
    {
        // 生成单号的随机尾数：多线程共用一个 Random，需加锁
        private static readonly object _orderNoLock = new object();
        private static readonly Random _orderNoRand = new Random();

        // 「突出显示」的支付方式按钮配色（付款方式管理里勾选了突出显示）
        private static readonly Brush PayMethodHighlightBg = FrozenBrush(0xFF, 0xF7, 0xED);
        private static readonly Brush PayMethodHighlightFg = FrozenBrush(0xC2, 0x41, 0x0C);
        private static readonly Brush PayMethodHighlightBorder = FrozenBrush(0xEA, 0x58, 0x0C);

        /// <summary>
        /// Color.FromRgb always yields a fully opaque colour, so only the three channel bytes are
        /// taken.
        /// </summary>
        private static Brush FrozenBrush(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            // Freezing makes the brush read-only so one static instance can be shared by every
            // cashier control and used from any thread.
            brush.Freeze();
            return brush;
        }
    }
}
