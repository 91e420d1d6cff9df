// Stand-in for SDK.yop.client.YopResponse of the Yeepay YOP .NET SDK (not served here): the reply
// body as JSON text ({"result":{...}} or {"error":{...}}).
namespace SDK.yop.client
{
    public class YopResponse
    {
        public object result { get; set; }
    }
}
