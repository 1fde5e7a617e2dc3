using System.ServiceModel;

namespace FentaVan.RDS.WCFInterface.Contracts
{
    /// <summary>
    /// Contract of the subscriber endpoint; messages come back through the IPublishingService callback.
    /// </summary>
    [ServiceContract(Namespace = "http://vendor.example/retus", CallbackContract = typeof(IPublishingService))]
    public interface ISubscriptionService
    {
        [OperationContract]
        void Subscribe(string topicName);

        [OperationContract]
        void UnSubscribe(string topicName, string guid);

        [OperationContract]
        bool Ping();
    }
}
