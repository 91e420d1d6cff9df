/*
 * Turns server JSON rows into display models for ticket orders, products, categories and
 * merchants, and adds two plain holders for referrers and searched members. Each JSON constructor
 * reads named fields from a JToken. When a field is missing or null, it falls back to 0, 0m, false
 * or an empty string, so the text properties never get null from that path. The read-only text
 * properties format these values for grid columns and detail views, and show decimals in the N2
 * format under the current culture. The referrer and member types have no JSON constructor and are
 * filled through their property setters.
 */
using System;
using System.Text;
using Newtonsoft.Json.Linq;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 服务端 券支付订单 行模型。金额列以元为单位；明细文本按实体顺序平铺全部字段。
    /// </summary>
    public class TicketOrderRow
    {
        public int Id { get; set; }
        public string OrderNo { get; set; } = "";
        public string CreatedAt { get; set; } = "";
        public string ProductName { get; set; } = "";
        public string StoreName { get; set; } = "";
        public string MemberName { get; set; } = "";
        public string MemberPhone { get; set; } = "";
        public string RechargeTarget { get; set; } = "";
        public int Quantity { get; set; }
        /// <summary>
        /// Price and the other decimal amounts are held in yuan as received. The text properties
        /// only round and group them and never rescale them.
        /// </summary>
        public decimal Price { get; set; }
        public decimal Amount { get; set; }
        public decimal CardAmount { get; set; }
        public decimal GetIntegral { get; set; }
        public int Status { get; set; }
        /// <summary>
        /// CancelStatus is checked before Status, so a value of 10 or 20 here hides the Status
        /// label in StatusText.
        /// </summary>
        public int CancelStatus { get; set; }
        public int VerifyStatus { get; set; }
        public string VerifyAt { get; set; } = "";
        public string VerifyBy { get; set; } = "";
        public string VerifyCode { get; set; } = "";
        public string ValidDate { get; set; } = "";
        public string Ext1 { get; set; } = "";
        public string Ext2 { get; set; } = "";
        public int PayChannel { get; set; }
        public string PayNo { get; set; } = "";
        public int PayStatus { get; set; }
        public decimal CommissionSj { get; set; }
        public decimal CommissionStore { get; set; }
        public decimal CommissionDsf { get; set; }
        public decimal CommissionJf { get; set; }
        public string Remark { get; set; } = "";
        public string ApplyReturnMsg { get; set; } = "";
        public string DoneDate { get; set; } = "";
        public string ReturnDate { get; set; } = "";

        /// <summary>
        /// The parameterless constructor leaves every string empty and every number zero, through
        /// the property initializers and defaults.
        /// </summary>
        public TicketOrderRow()
        {
        }

        /// <summary>把一行服务端 JSON 映射成展示模型；缺省字段兜底为 0 / 空串。</summary>
        public TicketOrderRow(JToken item)
        {
            Id = item.Value<int?>("id") ?? 0;
            OrderNo = item.Value<string>("orderNo") ?? "";
            CreatedAt = item.Value<string>("createdAt") ?? "";
            ProductName = item.Value<string>("productName") ?? "";
            StoreName = item.Value<string>("storeName") ?? "";
            MemberName = item.Value<string>("memberName") ?? "";
            MemberPhone = item.Value<string>("memberPhone") ?? "";
            RechargeTarget = item.Value<string>("rechargeTarget") ?? "";
            Quantity = item.Value<int?>("quantity") ?? 0;
            Price = item.Value<decimal?>("price") ?? 0m;
            Amount = item.Value<decimal?>("amount") ?? 0m;
            CardAmount = item.Value<decimal?>("cardAmount") ?? 0m;
            GetIntegral = item.Value<decimal?>("getIntegral") ?? 0m;
            Status = item.Value<int?>("status") ?? 0;
            CancelStatus = item.Value<int?>("cancelStatus") ?? 0;
            VerifyStatus = item.Value<int?>("verifyStatus") ?? 0;
            VerifyAt = item.Value<string>("verifyAt") ?? "";
            VerifyBy = item.Value<string>("verifyBy") ?? "";
            VerifyCode = item.Value<string>("verifyCode") ?? "";
            ValidDate = item.Value<string>("validDate") ?? "";
            Ext1 = item.Value<string>("ext1") ?? "";
            Ext2 = item.Value<string>("ext2") ?? "";
            PayChannel = item.Value<int?>("payChannel") ?? 0;
            PayNo = item.Value<string>("payNo") ?? "";
            PayStatus = item.Value<int?>("payStatus") ?? 0;
            CommissionSj = item.Value<decimal?>("commissionSj") ?? 0m;
            CommissionStore = item.Value<decimal?>("commissionStore") ?? 0m;
            CommissionDsf = item.Value<decimal?>("commissionDsf") ?? 0m;
            CommissionJf = item.Value<decimal?>("commissionJf") ?? 0m;
            Remark = item.Value<string>("remark") ?? "";
            ApplyReturnMsg = item.Value<string>("applyReturnMsg") ?? "";
            DoneDate = item.Value<string>("doneDate") ?? "";
            ReturnDate = item.Value<string>("returnDate") ?? "";
        }

        /// <summary>
        /// N2 rounds to two decimals and groups thousands by the current culture. For example,
        /// 1234.5 becomes 1,234.50 under a culture that uses comma grouping.
        /// </summary>
        public string AmountText => Amount.ToString("N2");
        public string CardAmountText => CardAmount.ToString("N2");
        /// <summary>
        /// Sums the four commission shares before formatting, so rounding happens once on the total
        /// rather than per share. For example, 1.20 + 0.50 + 0 + 0.30 gives 2.00.
        /// </summary>
        public string CommissionText => (CommissionSj + CommissionStore + CommissionDsf + CommissionJf).ToString("N2");

        /// <summary>订单级业务状态文案：取消/退款优先于支付 status。</summary>
        public string StatusText
        {
            // CancelStatus is tested first, so a refunded order (20) reads 已退款 even when Status is
            // 2. Status decides only when CancelStatus is neither 10 nor 20.
            get
            {
                if (CancelStatus == 20) return "已退款";
                if (CancelStatus == 10) return "已取消";
                switch (Status)
                {
                    case 0: return "待付款";
                    case 1: return "已付款未核销";
                    case 2: return "已完成";
                    case 4: return "异常";
                    // Codes without a label, such as 3, fall through to the raw number and show as
                    // 状态 3.
                    default: return "状态 " + Status;
                }
            }
        }

        /// <summary>
        /// Shows at most the first 16 characters of VerifyAt, so a 19-character value loses its
        /// last 3. Shorter values, including an empty one, are shown whole.
        /// </summary>
        public string VerifyText => VerifyStatus == 1
            ? "已核销 " + (VerifyAt.Length >= 16 ? VerifyAt.Substring(0, 16) : VerifyAt)
            : "未核销";

        /// <summary>订单明细完整字段文本（按实体顺序平铺）。</summary>
        public string DetailText
        {
            // Builds one line per group of fields in entity order. Empty strings print as —,
            // except an empty store name, which prints as 未绑定.
            get
            {
                var sb = new StringBuilder();
                sb.AppendLine("单号：" + OrderNo + "　　状态：" + StatusText + "　　下单：" + CreatedAt);
                sb.AppendLine("商品：" + ProductName);
                sb.AppendLine("会员：" + (string.IsNullOrEmpty(MemberName) ? "—" : MemberName)
                    + " / " + (string.IsNullOrEmpty(MemberPhone) ? "—" : MemberPhone)
                    + "　　归属门店：" + (string.IsNullOrEmpty(StoreName) ? "未绑定" : StoreName));
                // Integral uses 0.### rather than N2, so 12.5 prints as 12.5 and 3 prints as 3,
                // with up to three decimals and no grouping.
                sb.AppendLine("数量：" + Quantity + "　　单价：" + Price.ToString("N2")
                    + "　　金额：" + Amount.ToString("N2")
                    + "　　储值卡：" + CardAmount.ToString("N2")
                    + "　　送出积分：" + GetIntegral.ToString("0.###"));
                // Unlike VerifyText, this line uses the full, untrimmed VerifyAt and adds the
                // operator. When VerifyStatus is not 1, neither of them is shown.
                sb.AppendLine("核销：" + (VerifyStatus == 1
                        ? "已核销 " + VerifyAt + "　操作人：" + VerifyBy : "未核销")
                    + "　　核销码：" + (string.IsNullOrEmpty(VerifyCode) ? "—" : VerifyCode)
                    + "　　有效期：" + (string.IsNullOrEmpty(ValidDate) ? "—" : ValidDate));
                sb.AppendLine("充值号码：" + (string.IsNullOrEmpty(RechargeTarget) ? "—" : RechargeTarget)
                    + "　　扩展 1：" + (string.IsNullOrEmpty(Ext1) ? "—" : Ext1)
                    + "　　扩展 2：" + (string.IsNullOrEmpty(Ext2) ? "—" : Ext2));
                // Pay channel and pay status print as raw codes, with no label mapping.
                sb.AppendLine("支付：渠道码 " + PayChannel + "　　支付单号：" + (string.IsNullOrEmpty(PayNo) ? "—" : PayNo)
                    + "　　支付状态：" + PayStatus);
                // The total reuses CommissionText, so it matches the order list's commission
                // column.
                sb.AppendLine("佣金：商家 " + CommissionSj.ToString("N2")
                    + "　　门店 " + CommissionStore.ToString("N2")
                    + "　　第三方 " + CommissionDsf.ToString("N2")
                    + "　　积分方 " + CommissionJf.ToString("N2")
                    + "　　合计 " + CommissionText);
                sb.AppendLine("完成：" + (string.IsNullOrEmpty(DoneDate) ? "—" : DoneDate)
                    + "　　退货：" + (string.IsNullOrEmpty(ReturnDate) ? "—" : ReturnDate));
                // The remark and after-sale message lines are added only when non-empty, so unlike
                // the other fields they never print as —.
                if (!string.IsNullOrEmpty(Remark)) sb.AppendLine("备注：" + Remark);
                if (!string.IsNullOrEmpty(ApplyReturnMsg)) sb.AppendLine("售后说明：" + ApplyReturnMsg);
                // TrimEnd drops the line break left by the last AppendLine, so the text ends on
                // its final field.
                return sb.ToString().TrimEnd();
            }
        }
    }

    /// <summary>
    /// 产品管理 行模型。金额以元为单位；sourceNo 为导出键。
    /// </summary>
    public class TicketProductRow
    {
        public int Id { get; set; }
        public string SourceNo { get; set; } = "";
        public string Title { get; set; } = "";
        public string CategoryName { get; set; } = "";
        public string MerchantName { get; set; } = "";
        public decimal Price { get; set; }
        public decimal CommissionSj { get; set; }
        public decimal CommissionStore { get; set; }
        public decimal CommissionDsf { get; set; }
        public decimal CommissionJf { get; set; }
        public decimal FaceValue { get; set; }
        public int Status { get; set; }
        public string ValidDate { get; set; } = "";
        public bool IsRealName { get; set; }

        public TicketProductRow()
        {
        }

        /// <summary>
        /// Uses the same null-to-default pattern as the order row. A missing isRealName becomes
        /// false.
        /// </summary>
        public TicketProductRow(JToken item)
        {
            Id = item.Value<int?>("id") ?? 0;
            SourceNo = item.Value<string>("sourceNo") ?? "";
            Title = item.Value<string>("title") ?? "";
            CategoryName = item.Value<string>("categoryName") ?? "";
            MerchantName = item.Value<string>("merchantName") ?? "";
            Price = item.Value<decimal?>("price") ?? 0m;
            FaceValue = item.Value<decimal?>("faceValue") ?? 0m;
            Status = item.Value<int?>("status") ?? 0;
            ValidDate = item.Value<string>("validDate") ?? "";
            IsRealName = item.Value<bool?>("isRealName") ?? false;
            CommissionSj = item.Value<decimal?>("commissionSj") ?? 0m;
            CommissionStore = item.Value<decimal?>("commissionStore") ?? 0m;
            CommissionDsf = item.Value<decimal?>("commissionDsf") ?? 0m;
            CommissionJf = item.Value<decimal?>("commissionJf") ?? 0m;
        }

        public string PriceText => Price.ToString("N2");
        public string FaceValueText => FaceValue.ToString("N2");
        public string CommissionSjText => CommissionSj.ToString("N2");
        public string CommissionStoreText => CommissionStore.ToString("N2");
        public string CommissionDsfText => CommissionDsf.ToString("N2");
        public string CommissionJfText => CommissionJf.ToString("N2");
        /// <summary>
        /// Shows a blank rather than a "no" label when false, so only real-name products carry a
        /// mark in the column.
        /// </summary>
        public string RealNameText => IsRealName ? "是" : "";
        /// <summary>
        /// 1 reads 在售 and 0 reads 已下架. Any other code shows as 状态 plus the number, for example 状态
        /// 2.
        /// </summary>
        public string StatusText => Status == 1 ? "在售"
            : Status == 0 ? "已下架" : "状态 " + Status;
    }

    /// <summary>品类管理 行模型；sourceNo 为导出键。</summary>
    public class TicketCategoryRow
    {
        public int Id { get; set; }
        public string SourceNo { get; set; } = "";
        public string Title { get; set; } = "";
        public string Pinyin { get; set; } = "";
        public int SortOrder { get; set; }

        public TicketCategoryRow()
        {
        }

        /// <summary>
        /// Missing fields fall back to 0 or an empty string, as in the other rows.
        /// </summary>
        public TicketCategoryRow(JToken item)
        {
            Id = item.Value<int?>("id") ?? 0;
            SourceNo = item.Value<string>("sourceNo") ?? "";
            Title = item.Value<string>("title") ?? "";
            Pinyin = item.Value<string>("pinyin") ?? "";
            SortOrder = item.Value<int?>("sortOrder") ?? 0;
        }
    }

    /// <summary>商家管理 行模型；sourceNo 为导出键。</summary>
    public class TicketMerchantRow
    {
        public int Id { get; set; }
        public string SourceNo { get; set; } = "";
        public string Title { get; set; } = "";
        public string Contact { get; set; } = "";
        public string Phone { get; set; } = "";
        public string Address { get; set; } = "";

        public TicketMerchantRow()
        {
        }

        /// <summary>
        /// Missing fields fall back to 0 or an empty string, as in the other rows.
        /// </summary>
        public TicketMerchantRow(JToken item)
        {
            Id = item.Value<int?>("id") ?? 0;
            SourceNo = item.Value<string>("sourceNo") ?? "";
            Title = item.Value<string>("title") ?? "";
            Contact = item.Value<string>("contact") ?? "";
            Phone = item.Value<string>("phone") ?? "";
            Address = item.Value<string>("address") ?? "";
        }
    }

    /// <summary>
    /// 推荐人管理 行模型：会员、收款编号、比例与备注。
    /// </summary>
    public class TicketReferrerRow
    {
        public int MemberId { get; set; }
        public string MemberName { get; set; } = "";
        public string MemberPhone { get; set; } = "";
        public string ReceiverNo { get; set; } = "";
        /// <summary>
        /// Stored as a string that defaults to "0". No parsing or range check happens in this
        /// class.
        /// </summary>
        public string RateText { get; set; } = "0";
        public string Remark { get; set; } = "";

        /// <summary>
        /// A blank or whitespace name falls back to 会员# plus the id, so MemberId 42 gives 会员#42. A
        /// non-blank phone is appended in full-width parentheses, giving Name（Phone）.
        /// </summary>
        public string MemberDisplay => (string.IsNullOrWhiteSpace(MemberName) ? "会员#" + MemberId : MemberName)
            + (string.IsNullOrWhiteSpace(MemberPhone) ? "" : "（" + MemberPhone + "）");

        public TicketReferrerRow()
        {
        }
    }

    /// <summary>
    /// 会员搜索选中的会员快照：会员ID / 姓名 / 手机号。
    /// </summary>
    public class TicketMemberOption
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Phone { get; set; } = "";
        /// <summary>
        /// Without a phone only the name shows; otherwise the result is Name（Phone）. Unlike
        /// MemberDisplay, a blank name is not replaced by the id.
        /// </summary>
        public string Display => string.IsNullOrWhiteSpace(Phone) ? Name : Name + "（" + Phone + "）";

        public TicketMemberOption()
        {
        }
    }
}
