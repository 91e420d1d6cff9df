/*
 * Builds the extra price-slot table once, when the static field is first initialised. The four
 * fixed wholesale and delivery slots come first, followed by member prices 4 through 14, giving 15
 * entries in that order.
 */
using System.Collections.Generic;

namespace TalraNix.Client.WPF.Controls
{
    /// <summary>
    /// 附加价格槽位（基础价格以外的批发价、配送价、配送价2/3、会员价4到14）：
    /// Key = 接口 JSON 键（camelCase），Field = 数据库字段（调价单 old_/new_ 前缀用），Name = 显示名。
    /// </summary>
    public static class PriceSlotList
    {
        public static readonly (string Key, string Field, string Name)[] Extra = Build();

        private static (string Key, string Field, string Name)[] Build()
        {
            var list = new List<(string Key, string Field, string Name)>
            {
                ("wholesalePrice", "wholesale_price", "批发价"),
                ("deliveryPrice", "delivery_price", "配送价"),
                ("deliveryPrice2", "delivery_price2", "配送价2"),
                ("deliveryPrice3", "delivery_price3", "配送价3"),
            };
            // i runs from 4 to 14 inclusive and adds 11 entries. For example, i = 4 gives
            // ("memberPrice4", "member_price4", "会员价4").
            for (int i = 4; i <= 14; i++) list.Add(("memberPrice" + i, "member_price" + i, "会员价" + i));
            return list.ToArray();
        }
    }
}
