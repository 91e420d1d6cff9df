/*
 * Checks two model rules from the client's controls assembly: text entry on a package row, and the
 * lowest price shown for a spec group. Each test builds the object directly and reads its
 * properties back.
 */
using System.Collections.Generic;
using TalraNix.Client.WPF.Controls;
using Xunit;

namespace TalraNix.Tests
{
    // 商品档案的规则（只用不依赖 WPF 界面的类，Mono 下可加载）
    public class ProductTests
    {
        // A3 商品档案·多包装：表格里填的价格/换算率文本，解析不了就保留原值（清空单元格不会把价格清零）
        [Fact]
        public void PackageRow_TextEntry_ParsesNumbers_KeepsValueOnBadInput()
        {
            var pkg = new PackageItemExtended { PackagePrice = 8m, ConversionRate = 1m };

            // Text setters parse into the decimal fields, so 12.5 becomes PackagePrice 12.5 and
            // reads back with two decimal places as 12.50.
            pkg.PriceText = "12.5";
            pkg.ConversionRateText = "24";
            Assert.Equal(12.5m, pkg.PackagePrice);
            Assert.Equal("12.50", pkg.PriceText);
            Assert.Equal(24m, pkg.ConversionRate);

            // Empty price text and unparsable member-price text both leave the stored value alone,
            // so 12.5 and 0 stay.
            pkg.PriceText = "";
            pkg.MemberPrice1Text = "abc";
            Assert.Equal(12.5m, pkg.PackagePrice);
            Assert.Equal(0m, pkg.MemberPrice1);
            // 0 价格显示为空单元格
            Assert.Equal("", pkg.MemberPrice1Text);
        }

        // A4 规格组：卡片先露组内大于 0 的最低价，没有正价时为 0
        [Fact]
        public void SpecGroup_MinPrice_SkipsZeroPrices()
        {
            var g = new SpecGroupInfo
            {
                Skus = new List<SpecSkuInfo>
                {
                    new SpecSkuInfo { Id = 1, Price = 0m },
                    new SpecSkuInfo { Id = 2, Price = 12.5m },
                    new SpecSkuInfo { Id = 3, Price = 8m },
                }
            };
            // Of 0, 12.5 and 8, the zero is skipped and 8 wins; a group whose only price is 0
            // yields 0.
            Assert.Equal(8m, g.MinPrice);

            Assert.Equal(0m, new SpecGroupInfo { Skus = new List<SpecSkuInfo> { new SpecSkuInfo { Price = 0m } } }.MinPrice);
        }
    }
}
