/*
 * Exposes the subscribe, unsubscribe and ping operations that clients call over a duplex WCF
 * channel. Subscribe takes the caller's callback channel and records it in Filter under the topic,
 * along with the incoming channel so Filter can close it later. UnSubscribe removes the entry by
 * topic and Guid. Every operation first passes the current channel and a timeout to
 * CommunicationServer.CloseSender, and logs the remote address.
 */
using System;
using System.IO;
using System.ServiceModel;
using log4net;
using FentaVan.RDS.WCFInterface.Contracts;
using FentaVan.RDS.WCFServices.Server;


namespace FentaVan.RDS.WCFServices.Services
{
    /// <summary>
    /// PerCall with Multiple concurrency gives each call a new instance and lets calls run in
    /// parallel, so shared state lives in the static, locked Filter.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall,
    ConcurrencyMode = ConcurrencyMode.Multiple,
    Namespace = "http://vendor.example/retus")]
    internal class SubscriptionService : ISubscriptionService
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(SubscriptionService));

        public void Subscribe(string topicName)
        {
            try
            {
                var channel = OperationContext.Current.Channel;
                // Subscribe passes a 60000 timeout here, while UnSubscribe and Ping pass 5000.
                CommunicationServer.CloseSender(channel, 60000);

                // This callback becomes the subscriber's publishing target, and its Guid decides
                // duplicate detection in Filter.
                var callbackReference = OperationContext.Current.GetCallbackChannel<IPublishingService>();

                Logger.Info($"Subscribe remote sender: {channel.RemoteAddress}");

                Filter.AddSubscriber(topicName, callbackReference, channel);
            }
            catch (TimeoutException exception)
            {
                // Timeouts and IO errors are logged as warnings and swallowed, so the client sees
                // no fault. Any other exception is logged and rethrown.
                Logger.Warn("[SubscriptionService] Subscribe for topic timeout: " + topicName, exception);
            }
            catch(IOException exception)
            {
                Logger.Warn("[SubscriptionService] Subscribe for topic IO Exception: " + topicName, exception);

            }
            catch (Exception exception)
            {
                Logger.Error("[SubscriptionService] Subscribe for topic: " + topicName, exception);
                throw;
            }
        }

        public void UnSubscribe(string topicName, string guid)

        {
            try
            {
                var channel = OperationContext.Current.Channel;
                CommunicationServer.CloseSender(channel, 5000);
                // Removal also closes the stored channel, unless the topic is TestClient.
                Filter.RemoveSubscriber(topicName, guid);
                Logger.Debug($"Got Unsubscribe request from {channel.RemoteAddress}.");
            }
            catch (Exception exception)
            {
                Logger.Error("[SubscriptionService] UnSubscribe for topic: " + topicName, exception);
                throw;
            }
        }


        public bool Ping()
        {
            var channel = OperationContext.Current.Channel;
            CommunicationServer.CloseSender(channel, 5000);
            Logger.Debug($"Got ping request from {channel.RemoteAddress}.");
            // Always answers true. It neither checks nor refreshes any subscription, so it does
            // not delay the 10 second expiry.
            return true;
        }
    }
}
