/*
 * WCF contract with two operations: Ping returns a bool, and SendStream takes a batch of gateway
 * messages.
 */
using System.ServiceModel;

namespace TalmeRo.eHub.Common
{
    [ServiceContract]
    public interface IeAdapterStreamedService
    {
        [OperationContract]
        bool Ping();

        [OperationContract]
        void SendStream(SendStreamRequest request);
    }
}
