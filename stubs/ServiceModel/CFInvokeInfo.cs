// Stand-in for Microsoft.Tools.ServiceModel.CFInvokeInfo, the per-call description that
// NetCFSvcUtil-generated clients (.NET Compact Framework) pass to CFClientBase.Invoke.
// Headers is the generated client's local addition: headers added to the request message.
using System.Collections.Generic;
using System.ServiceModel.Channels;

namespace Microsoft.Tools.ServiceModel
{
    public class CFInvokeInfo
    {
        public string Action { get; set; }
        public string ReplyAction { get; set; }
        public bool RequestIsWrapped { get; set; }
        public bool ResponseIsWrapped { get; set; }
        public List<MessageHeader> Headers { get; set; }
    }
}
