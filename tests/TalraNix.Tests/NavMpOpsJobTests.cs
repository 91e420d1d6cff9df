using TalraNix.Client.WPF.Controls;
using Xunit;

namespace TalraNix.Tests
{
    // 小程序模块的作业（只用不依赖 WPF 的类，Mono 下可加载）
    public class NavMpOpsJobTests
    {
        // M1 二手集市：状态标为「审核」的模块按审核处理（按钮「通过审核 / 退回待审」、筛选「已通过 / 待审核」），
        // 上下架模块不算审核
        [Fact]
        public void MpMeta_AuditModuleFollowsStatusLabel()
        {
            Assert.True(new MpMeta { Module = "secondhand", StatusLabel = "审核" }.IsAudit);
            Assert.False(new MpMeta { Module = "ticket", StatusLabel = "上架" }.IsAudit);
        }
    }
}
