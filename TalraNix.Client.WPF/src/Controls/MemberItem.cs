/*
 * Holds plain data classes for members, member category choices and store choices. A few read-only
 * properties build display text from the stored values.
 */
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Dialogs;
using TalraNix.Client.WPF.Services;

namespace TalraNix.Client.WPF.Controls
{
    public class MemberItem
    {
        public int Id { get; set; }
        public string MemberCode { get; set; }
        public string CategoryCode { get; set; }
        public string CategoryName { get; set; }
        /// <summary>
        /// Adds the code in brackets only when there is one; code "A1" with name "Gold" gives
        /// "[A1]Gold", and an empty code gives just the name.
        /// </summary>
        public string CategoryDisplay => string.IsNullOrEmpty(CategoryCode) ? CategoryName : $"[{CategoryCode}]{CategoryName}";
        public string Name { get; set; }
        public string IdCard { get; set; }
        public string IdName { get; set; }
        public string Pinyin { get; set; }
        public string Birthday { get; set; }
        public string Remark { get; set; }
        public string CardIssuer { get; set; }
        public int CardStoreId { get; set; }
        public string CardStoreName { get; set; } = "";
        public string CardSenderId { get; set; }
        public string ServiceWorker { get; set; }
        public string WeddingDay { get; set; }
        public string ReferrerId { get; set; }
        public string ReferrerName { get; set; } = "";
        public string Lecturer { get; set; }
        public string EmergencyContact { get; set; }
        public string EmergencyPhone { get; set; }
        public string EmergencyRelation { get; set; }
        public string PartnerName { get; set; }
        public string PartnerPhone { get; set; }
        public string Address { get; set; }
        public string HouseNumber { get; set; }
        public string Phone { get; set; }
        public string CardNo { get; set; }
        public int CategoryId { get; set; }
        public string Gender { get; set; }
        public string CardFaceNo { get; set; }
        public string MpOpenid { get; set; }
        // --- 小程序登录绑定 ---
        public string MiniOpenid { get; set; }
        /// <summary>
        /// An openid that is null, empty or only whitespace counts as not bound.
        /// </summary>
        public bool IsMiniBound => !string.IsNullOrWhiteSpace(MiniOpenid);
        /// <summary>
        /// Gives the bound or not-bound label from IsMiniBound.
        /// </summary>
        public string MiniBindingStatus => IsMiniBound ? "已绑定" : "未绑定";
        public string Unid { get; set; }
        public string CardExpireDate { get; set; }
        public string CardCreatedAt { get; set; }
        public string CardLastUsedAt { get; set; }
        public double Balance { get; set; }
        public double SpecialBalance { get; set; }
        public double Points { get; set; }
        public double TotalSpent { get; set; }
        /// <summary>
        /// Starts with the normal-status text unless it is set.
        /// </summary>
        public string Status { get; set; } = "正常";
        /// <summary>
        /// This store id is kept as a string and starts empty. CardStoreId is a separate int.
        /// </summary>
        public string StoreId { get; set; } = "";
        public string StoreName { get; set; } = "";
        public string CustomField { get; set; } = "";
        public bool IsSuspended { get; set; }
        /// <summary>
        /// Gives the label for the opposite action: "启用" (enable) for a suspended member and "停用"
        /// (disable) otherwise.
        /// </summary>
        public string StatusActionText => IsSuspended ? "启用" : "停用";
    }

    public class MemberCategoryOption
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Built the same way as MemberItem.CategoryDisplay, so a category reads the same in both
        /// places.
        /// </summary>
        public string Display => string.IsNullOrEmpty(Code) ? Name : $"[{Code}]{Name}";
    }

    public class MemberStoreOption
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
