namespace TalraNix.Client.WPF.Services
{
    /// <summary>链接状态检测结果</summary>
    public sealed class LinkProbeResult
    {
        /// <summary>是否连通并正常响应</summary>
        public bool Ok;
        /// <summary>结论</summary>
        public string Headline = "";
        /// <summary>失败原因</summary>
        public string Detail = "";
        /// <summary>服务端版本号</summary>
        public string Version = "";
    }
}
