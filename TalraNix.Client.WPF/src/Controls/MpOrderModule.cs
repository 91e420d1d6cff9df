/*
 * Plain data holder for one order module: its API key, display label, vendor column label, status
 * options as key/value pairs and a Verify flag.
 */
using System.Collections.Generic;

namespace TalraNix.Client.WPF.Controls {
    /// <summary>
    /// 小程序订单模块定义：接口模块名 + 显示名 + 商家列名 + 可选状态。
    /// </summary>
    public sealed class MpOrderModule {
        public string Key = "";
        public string Label = "";
        public string VendorLabel = "";
        public List<KeyValuePair<string, string>> StatusOptions = new List<KeyValuePair<string, string>>();
        public bool Verify;
    }
}
