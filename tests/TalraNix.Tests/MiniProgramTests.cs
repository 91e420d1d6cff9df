/*
 * Checks two helpers of the mini-program admin screens that do not depend on WPF. The first is
 * MpAdminUtil's lenient readers, which turn loosely typed JSON fields into an int, string or
 * decimal without throwing. The second is MpField.Select, which builds a select field's options
 * from a flat array of value and text pairs.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using TalraNix.Client.WPF.Controls;
using Xunit;

namespace TalraNix.Tests
{
    // 小程序后台（内容维护 M1、服务订单 M7）里不依赖 WPF 的规则
    public class MiniProgramTests
    {
        // M1/M7：服务端字段可能是数字、数字串、布尔、null 或缺失，读取一律不抛异常
        [Fact]
        public void MpAdminUtil_ReadsLooseJsonValues()
        {
            // The fields cover a numeric string, a fraction, a boolean, null, non-numeric text, a
            // decimal price string and a value beyond int range.
            var o = JObject.Parse(@"{ ""id"": ""12"", ""qty"": 3.7, ""top"": true, ""none"": null,
                ""bad"": ""abc"", ""price"": ""12.50"", ""amount"": 8, ""big"": 99999999999, ""frac"": ""3.0"" }");

            Assert.Equal(12, MpAdminUtil.Int(o, "id"));
            // 3.7 becomes 3, so Int truncates rather than rounds.
            Assert.Equal(3, MpAdminUtil.Int(o, "qty"));
            // true reads as 1.
            Assert.Equal(1, MpAdminUtil.Int(o, "top"));
            // The string "3.0" parses to 3 even though it contains a decimal point.
            Assert.Equal(3, MpAdminUtil.Int(o, "frac"));
            Assert.Equal(0, MpAdminUtil.Int(o, "none"));
            Assert.Equal(0, MpAdminUtil.Int(o, "bad"));
            Assert.Equal(0, MpAdminUtil.Int(o, "missing"));
            // 99999999999 is larger than Int32.MaxValue and yields 0 instead of overflowing.
            Assert.Equal(0, MpAdminUtil.Int(o, "big"));
            // A null object is accepted and gives 0.
            Assert.Equal(0, MpAdminUtil.Int(null, "id"));

            Assert.Equal("12", MpAdminUtil.Text(o, "id"));
            Assert.Equal("3.7", MpAdminUtil.Text(o, "qty"));
            // A null value and a missing key both read as the empty string, never null.
            Assert.Equal("", MpAdminUtil.Text(o, "none"));
            Assert.Equal("", MpAdminUtil.Text(o, "missing"));

            Assert.Equal(12.50m, MpAdminUtil.Dec(o, "price"));
            Assert.Equal(8m, MpAdminUtil.Dec(o, "amount"));
            Assert.Equal(0m, MpAdminUtil.Dec(o, "bad"));
            Assert.Equal(0m, MpAdminUtil.Dec(o, "none"));
        }

        // M1：下拉字段按「值, 文字」成对给出，多出的单个值不算；不给选项时列表为空而不是 null
        // （编辑弹窗打开前要复制每个字段的 Options）
        [Fact]
        public void MpField_Select_PairsValuesWithTexts()
        {
            // The fifth element, "9", has no text to pair with and is dropped.
            var f = MpField.Select("status", "状态", new[] { "1", "启用", "0", "停用", "9" });
            Assert.Equal("select", f.Type);
            Assert.Equal(new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("1", "启用"),
                new KeyValuePair<string, string>("0", "停用")
            }, f.Options);

            // Without an options array the list still exists and is empty, so callers can copy it
            // without checking for null.
            var dyn = MpField.Select("categoryId", "分类");
            Assert.NotNull(dyn.Options);
            Assert.Empty(dyn.Options);
            // Sort() builds a field keyed sortOrder.
            Assert.Equal("sortOrder", MpField.Sort().Key);
        }
    }
}
