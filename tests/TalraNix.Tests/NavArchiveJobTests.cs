/*
 * Verifies that the static menu permission tree lists the customer category and customer archive
 * entries under the product-and-archive module. It also checks that the customer entry offers
 * exactly add, edit, delete and export.
 */
using System.Linq;
using TalraNix.Client.WPF.Services;
using Xunit;

namespace TalraNix.Tests
{
    // 档案模块的作业（只用不依赖 WPF 的类，Mono 下可加载）
    public class NavArchiveJobTests
    {
        // A10/A11 客户类别、客户档案：权限管理里要能勾选（树里有这两个菜单），档案按钮集为增删改导出
        [Fact]
        public void PermissionTree_OffersWholesaleCategoryAndCustomer()
        {
            var keys = MenuPermissionTree.AllMenuKeys();
            Assert.Contains("wholesale_category", keys);
            Assert.Contains("wholesale_customer", keys);
            // Assert.Equal compares the operation keys element by element, so their order is
            // checked too.
            Assert.Equal(new[] { "add", "edit", "delete", "export" }, MenuPermissionTree.OpsFor("wholesale_customer").Select(o => o.Key));
            var archive = MenuPermissionTree.Modules.Single(m => m.Label == "商品与档案");
            Assert.Contains(archive.Groups.SelectMany(g => g.Items), i => i.Key == "wholesale_category" && i.Label == "客户类别");
        }
    }
}
