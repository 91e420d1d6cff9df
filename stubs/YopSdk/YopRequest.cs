// Stand-in for SDK.yop.client.YopRequest of the Yeepay YOP .NET SDK (not served here): collects the
// request parameters. No signing is done and no key is held beyond what the caller passes in.
using System.Collections.Generic;

namespace SDK.yop.client
{
    public class YopRequest
    {
        private readonly Dictionary<string, object> paramMap = new Dictionary<string, object>();

        public YopRequest(string appKey, string secretKey, string yopPublicKey)
        {
            this.appKey = appKey;
        }

        public string appKey { get; private set; }

        /// <summary>同名参数后写的覆盖先写的</summary>
        public void addParam(string paramName, object paramValue)
        {
            paramMap[paramName] = paramValue;
        }

        internal string getParam(string paramName)
        {
            object v;
            return paramMap.TryGetValue(paramName, out v) && v != null ? v.ToString() : null;
        }
    }
}
