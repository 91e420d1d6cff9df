using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 核销明细行：一笔未结清的应付（supplier_bills）/ 应收（customer_bills）账单，
    /// 及本次要冲销 / 付款 / 收款的金额（预付冲应付、预收冲应收、采购付款、批发收款共用）。
    /// </summary>
    public class SettleBillRow : INotifyPropertyChanged
    {
        private decimal _thisAmount;

        public int BillId { get; set; }
        public string SourceNo { get; set; } = "";
        public string TypeText { get; set; } = "";
        public string CreatedAt { get; set; } = "";
        public decimal Amount { get; set; }
        /// <summary>未结金额（本次最多只能核销这么多）</summary>
        public decimal Remain { get; set; }

        /// <summary>本次核销金额</summary>
        public decimal ThisAmount
        {
            get { return _thisAmount; }
            set { _thisAmount = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ThisAmount))); }
        }

        public string AmountText => Amount.ToString("N2");
        public string RemainText => Remain.ToString("N2");

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// 按账单先后顺序（先入先出）把 total 分到各行，每行不超过未结金额；返回未分完的余额。
        /// 退货账单（未结为负）整笔计入，与其余账单相抵。已有的本次金额先清零。
        /// </summary>
        public static decimal Allocate(IList<SettleBillRow> rows, decimal total)
        {
            // Return bills (negative remain) add to what can be allocated. Example: total 100 with
            // remains -30, 50, 100 gives left 130. The rows become -30, 50, 80, and 0 is returned.
            decimal left = (total < 0 ? 0 : total) - rows.Where(r => r.Remain < 0).Sum(r => r.Remain);
            foreach (var r in rows)
            {
                // Rows with zero or negative remain take nothing from left, because negative rows
                // were already counted above.
                decimal take = r.Remain > 0 ? (left < r.Remain ? left : r.Remain) : 0;
                r.ThisAmount = r.Remain < 0 ? r.Remain : take;
                left -= take;
            }
            return left;
        }

        /// <summary>
        /// 校验本次金额：每行本次与未结同号且不超过未结（退货账单未结为负），合计须大于 0；limit &gt;= 0 时合计不得超过 limit
        /// （预付/预收冲销时为可用余额）。通过返回 null，否则返回提示文字。
        /// </summary>
        public static string Validate(IEnumerable<SettleBillRow> rows, decimal limit = -1)
        {
            var list = rows.ToList();
            foreach (var r in list)
            {
                // A zero remain counts as positive, so that row's amount must be exactly 0.
                int sign = r.Remain < 0 ? -1 : 1;
                if (r.ThisAmount * sign < 0) return "单据「" + r.SourceNo + "」本次金额不能为" + (sign < 0 ? "正数" : "负数");
                if (r.ThisAmount * sign > r.Remain * sign) return "单据「" + r.SourceNo + "」本次金额不能超过未结金额 " + r.Remain.ToString("N2");
            }
            decimal sum = list.Sum(r => r.ThisAmount);
            // The net sum, including negative return rows, must be positive.
            if (sum <= 0) return "请填写本次核销金额";
            if (limit >= 0 && sum > limit) return "本次合计 " + sum.ToString("N2") + " 超过可用金额 " + limit.ToString("N2");
            return null;
        }
    }
}
