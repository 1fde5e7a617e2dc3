using System.ServiceModel;
using FentaVan.RDS.WCFInterface.Contracts.Data;

namespace FentaVan.RDS.WCFInterface.Contracts
{
    /// <summary>
    /// Contract of the publisher endpoint, and the callback contract that subscribers implement.
    /// </summary>
    [ServiceContract(Namespace = "http://vendor.example/retus")]
    public interface IPublishingService
    {
        string Guid { [OperationContract] get; }

        [OperationContract]
        bool HasSubscriber(string topicName);

        [OperationContract]
        bool Ping();

        [OperationContract(IsOneWay = true)]
        void Receive(MessageData message, string topicName);

        [OperationContract]
        ActionResult ReceiveWithAck(MessageData message, string topicName);
    }
}
