/*
 * Data contract for one message in a SendStream batch: identifying codes, a mail subject, a file
 * name, a tracking ID and the content bytes.
 */
using System.Runtime.Serialization;

namespace TalmeRo.eHub.Common
{
    [DataContract]
    public class eHubGatewayMessage
    {
        [DataMember]
        public string ApplicationCode { get; set; }
        [DataMember]
        public string ClientID { get; set; }
        [DataMember]
        public string EmailSubject { get; set; }
        [DataMember]
        public string FileName { get; set; }
        [DataMember]
        public string MessageTrackingID { get; set; }
        /// <summary>
        /// The data contract serializer writes this array as base64 in text XML, so it takes about
        /// a third more room than the raw bytes.
        /// </summary>
        [DataMember]
        public byte[] MessageStream { get; set; }
    }
}
