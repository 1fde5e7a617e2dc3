/*
 * Data contract of one relayed message: a topic name and its string payload, both freely settable.
 */
using System.Runtime.Serialization;

namespace FentaVan.RDS.WCFInterface.Contracts.Data
{
    [DataContract]
    public class MessageData
    {
        [DataMember]
        public string TopicName { get; set; }

        [DataMember]
        public string Data { get; set; }
    }
}
