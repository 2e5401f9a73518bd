/*
 * Message contract whose body is the array of gateway messages passed to SendStream.
 */
using System.ServiceModel;

namespace TalmeRo.eHub.Common
{
    [MessageContract]
    public class SendStreamRequest
    {
        [MessageBodyMember]
        public eHubGatewayMessage[] Messages { get; set; }
    }
}
