/*
 * Implements the publishing side of the publish/subscribe server. Publishers call Receive with a
 * message and a topic. Some request topics are answered by replacing the message with release data
 * from the database or with an upstream health check result. The resulting message is then sent in
 * parallel to the subscribers that Filter returns for the resulting topic, and any subscriber that
 * fails is removed from Filter and aborted. The operations schedule the caller's channel to be
 * aborted after a delay through CommunicationServer.CloseSender. The watcher URLs and the shared
 * HttpClient are static state filled by InitWatcher, which CommunicationServer calls while
 * building the publisher host.
 */
using System;
using System.Configuration;
using System.Net.Http;
using System.Net.Http.Headers;
using System.ServiceModel;
using System.Text;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FentaVan.RDS.WCFInterface.Contracts;
using FentaVan.RDS.WCFInterface.Contracts.Data;
using FentaVan.RDS.WCFServices.Database;
using FentaVan.RDS.WCFServices.Database.Data;
using FentaVan.RDS.WCFServices.Server;

namespace FentaVan.RDS.WCFServices.Services
{
    //Attribute to have multiple clients talking to the implementation as well
    //Operation context for each client. Note: users will not be affected by other users request like previous web methods.
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Multiple, Namespace = "http://vendor.example/retus")]
    internal class PublishingService : IPublishingService
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(PublishingService));
        /// <summary>
        /// Static, so a single database controller serves all the per-call service instances.
        /// </summary>
        private static readonly IReleaseDbController Releases = new ReleaseDbController();
        /// <summary>
        /// The three URLs are filled by InitWatcher and read by GetWatcherMessage.
        /// </summary>
        private static string _cdnUrl;
        private static string _xusUrl;
        private static string _watcherUrl;
        /// <summary>
        /// A single HttpClient is reused for every watcher request, and its headers and timeout are
        /// set only in InitWatcher.
        /// </summary>
        private static readonly HttpClient Watcher = new HttpClient();

        public string Guid
        {
            get
            {
                // Even this read-only property schedules the caller's channel to close after the
                // default 5 seconds.
                var msgSender = OperationContext.Current.Channel;
                CommunicationServer.CloseSender(msgSender);
                Logger.Info($"Got GetGuid request from sender {msgSender.RemoteAddress}");
                return "PublishingService";
            }
        }

        public bool HasSubscriber(string topicName)
        {
            var msgSender = OperationContext.Current.Channel;
            CommunicationServer.CloseSender(msgSender);

            Logger.Info($"Got HasSubscriber request from sender {msgSender.RemoteAddress}");           

            // Answers from Filter's current registrations without first removing outdated
            // subscribers, unlike Receive.
            return Filter.HasSubscriber(topicName);
        }

        public bool Ping()
        {
            var msgSender = OperationContext.Current.Channel;
            CommunicationServer.CloseSender(msgSender);
            Logger.Info($"Got Ping request from sender {msgSender.RemoteAddress}");
            return true;
        }

        /// <summary>
        /// Gets message from the publisher and broadcasts it to the subscribers
        /// </summary>
        /// <param name="message"></param>
        /// <param name="topicName"></param>
        public void Receive(MessageData message, string topicName)
        {
            var msgSender = OperationContext.Current.Channel;
            Logger.Info($" Got message for service {topicName} with topic '{message.TopicName} from {msgSender.RemoteAddress}.");
            Logger.Debug("Data: \n" + message.Data);

            // The delay in milliseconds before the caller's channel is aborted. It is raised to
            // 30000 for watcher requests, because their upstream call can take up to the
            // configured watcher timeout, which defaults to 10 seconds.
            var time = 5000D;

            //remove outdated subscribers
            Filter.RemoveOldSubscribers();
            try
            {
                switch (message.TopicName)
                {
                    // The incoming Data string becomes the outgoing message topic, Data is
                    // replaced by all releases as JSON, and the message goes to subscribers of
                    // ResponseDeviceReporter.
                    case "RequestCompleteTasks" when topicName == "DeviceReporter":
                        topicName = "ResponseDeviceReporter";
                        message.TopicName = message.Data;
                        message.Data = JsonConvert.SerializeObject(Releases.GetAllReleases());
                        break;

                    // Reads the app type from a JSON DeviceRequest in Data and leaves the message
                    // topic as RequestCompleteTasksV2.
                    case "RequestCompleteTasksV2" when topicName == "DeviceReporter":
                        topicName = "ResponseDeviceReporter";
                        var req = JsonConvert.DeserializeObject<DeviceRequest>(message.Data);
                        message.Data = JsonConvert.SerializeObject(Releases.GetAllReleasesV2(req.AppType));
                        break;

                    case "RequestWatcherService" when topicName == "WatcherService":
                        time = 30000D;
                        topicName = "ResponseWatcherService";
                        message.TopicName = "WatcherResults";
                        message.Data = GetWatcherMessage();
                        break;

                    // Unmatched messages keep their topic name and data and are still sent below
                    // to subscribers of the original topic name. This branch only logs.
                    default:
                    {
                        if (topicName == "DeviceStateReceiver")
                        {
                            // Malformed or null Data throws here and ends in the outer catch,
                            // which logs the error and rethrows.
                            var info = JsonConvert.DeserializeObject<DeviceInfo>(message.Data);
                            
                            if (info.Id != message.TopicName)
                            {
                                Logger.Debug($"Topic name '{message.TopicName}' for device state does not match device id {info.Id}");
                            }

                            Logger.Info("Message for DeviceStateReceiver ignored");
                        }
                        else
                        {
                            Logger.Warn($"Got unknown message with Message topic '{message.TopicName}'' and topic name '{topicName}' and data: {message.Data}");
                        }

                        break;
                    }
                }

                // Uses the delay chosen above, for example 30000 ms after a watcher request.
                CommunicationServer.CloseSender(msgSender, time);

                var subscribers = Filter.GetSubscribers(topicName); 
                // A null result from Filter is treated as having no subscribers to send to.
                if (subscribers == null)
                {
                    return;
                }                

                //Parallelizing the subscribers based on the returned load. PLINQ did not wrk proper in local machine except with loop. hence retained with parallel.For
                Parallel.ForEach(subscribers, subscriber =>
                {
                    // Each subscriber failure is handled on its own, so one failing subscriber
                    // does not stop delivery to the others.
                    try
                    {
                        //Sending the data to each casted IBroadcasterService. this uses asynch and not blocking the massage thread.
                        subscriber.Value.Receive(message, topicName);
                    }
                    catch (Exception e)
                    {
                        //Added a custom exception handler for communication exception. This was built based on a base of questions on stackoverflow.
                        LogCommunicationException(message, topicName, e);
                        // The failed subscriber is removed from Filter by its key, and its channel
                        // is aborted so later messages skip it.
                        Filter.RemoveSubscriber(topicName, subscriber.Key);
                        (subscriber.Value as ICommunicationObject)?.Abort();
                    }
                });
            }
            catch (Exception e)
            {
                // Argument {0} is the exception, so the message placeholders start at {1}.
                Logger.ErrorFormat("[PubSubServer] Receive call for service {1} failed. Topic name: {2}, message: {3}, error: {0}.",
                    e,
                    topicName,
                    message.TopicName,
                    message.Data);
                throw;
            }
        }

        /// <summary>
        /// Gets message from the publisher with waiting for acknowledgment
        /// </summary>
        /// <param name="message"></param>
        /// <param name="topicName"></param>
        /// <returns></returns>
        public ActionResult ReceiveWithAck(MessageData message, string topicName)
        {
            var msgSender = OperationContext.Current.Channel;
            CommunicationServer.CloseSender(msgSender);

            Logger.Info($" Got message with ACK for service {topicName} with topic '{message.TopicName}");

            Logger.Debug($"Got message from {msgSender.RemoteAddress}");
            Logger.Debug("Data: \n" + message.Data);

            //remove outdated subscribers
            Filter.RemoveOldSubscribers();

            try
            {                            
                // Only the V2 device report request is transformed. Any other message comes back
                // with its data unchanged, and unlike Receive nothing is sent on to subscribers.
                if (message.TopicName == "RequestCompleteTasksV2" && topicName == "DeviceReporter")
                {
                    topicName = "ResponseDeviceReporter";
                    var req = JsonConvert.DeserializeObject<DeviceRequest>(message.Data);
                    message.Data = JsonConvert.SerializeObject(Releases.GetAllReleasesV2(req.AppType));
                }

                return new ActionResult(EResultState.Okay, message.Data); 
            }
            catch (Exception e)
            {
                
                Logger.ErrorFormat("[PubSubServer] Receive call for service {1} failed. Topic name: {2}, message: {3}, error: {0}.",
                    e,
                    topicName,
                    message.TopicName,
                    message.Data);
                throw;
            }
        }

        private static string GetWatcherMessage()
        {
            bool cdnUp, xusUp;
            try
            {
                // The request body is a JSON object listing the two configured URLs, inserted
                // as-is. For example, "a" and "b" give { "Servers": [ "a", "b"]}.
                using (var content = new StringContent("{ \"Servers\": [ \"" + _cdnUrl + "\", \"" + _xusUrl + "\"]}", Encoding.UTF8, "application/json"))
                {
                    var response = Watcher.PostAsync(_watcherUrl, content);
                    // Blocks the WCF call thread until the POST finishes. If the HttpClient
                    // timeout set in InitWatcher fires first, the failure surfaces from Wait as an
                    // AggregateException, which is caught below.
                    response.Wait();

                    var responseContent = response.Result.Content.ReadAsStringAsync();
                    responseContent.Wait();

                    var json = JObject.Parse(responseContent.Result);

                    // The response is expected to hold one boolean property per URL. A missing
                    // property makes the cast throw an ArgumentException, which the filter below
                    // catches.
                    cdnUp = (bool)json.SelectToken(TokenString(_cdnUrl));
                    xusUp = (bool)json.SelectToken(TokenString(_xusUrl));
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is AggregateException || ex is JsonException || ex is ArgumentException)
            {
                // Any of the filtered failures reports both services as down instead of failing
                // the request.
                cdnUp = false;
                xusUp = false;

                Logger.Error("Error while contacting upstream watcher on ");
            }

            // Example: cdnUp true and xusUp false give overallResult "false". ToLower turns
            // bool.ToString's "True" and "False" into lowercase.
            return "<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n" +
                   "<WatchResults overallResult=\"" + (cdnUp && xusUp).ToString().ToLower() + "\">\r\n" +
                   "  <WatchResult name=\"Content Delivery Network (CDN)\" result=\"" + cdnUp.ToString().ToLower() + "\" />\r\n" +
                   "  <WatchResult name=\"XENTRY Update Service (ControlServer)\" result=\"" + xusUp.ToString().ToLower() + "\" />\r\n" +
                   "</WatchResults>";
        }

        public static void InitWatcher()
        {
            // Reads the exe configuration file from disk, so any redirect saved by
            // CommunicationServer's constructor applies here.
            var exeConf = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            _cdnUrl = exeConf.AppSettings?.Settings["ContentDeliveryNetworkURL"]?.Value ?? "";
            _xusUrl = exeConf.AppSettings?.Settings["XentryUpdateServiceURL"]?.Value ?? "";

            var watcherBaseUrl = exeConf.AppSettings?.Settings["UpstreamWatcherService"]?.Value ?? "http://127.0.0.1:8020";
            // A timeout setting that is not numeric throws a FormatException here, and it
            // propagates out of Init.
            var timeout = Convert.ToInt32(exeConf.AppSettings?.Settings["UpstreamWatcherTimeout"]?.Value ?? "10");
            _watcherUrl = watcherBaseUrl + "/api/v1/isUp";

            Watcher.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            Watcher.Timeout = TimeSpan.FromSeconds(timeout);
        }

        /// <summary>
        /// Logs a communication exception
        /// </summary>
        /// <param name="message"></param>
        /// <param name="topicName"></param>
        /// <param name="e"></param>
        private static void LogCommunicationException(MessageData message, string topicName, Exception e)
        {
            // Aborted channels and disposed objects are logged as warnings without the exception.
            // Every other exception is logged as an error that includes it.
            switch (e)
            {
                case CommunicationObjectAbortedException _:
                    Logger.WarnFormat(" Publishing for service {0} aborted. Topic name: {1}, message: {2}.", topicName, message.TopicName, message.Data);
                    break;

                case ObjectDisposedException ode:
                    Logger.Warn(ode.Message);
                    break;

                default:
                    Logger.ErrorFormat("Publishing for service {1} failed. Topic name: {2}, message: {3}, error: {0}.",
                        e,
                        topicName,
                        message.TopicName,
                        message.Data);
                    break;
            }
        }

        private static string TokenString(string tokenName)
        {
            // Wraps the name as a bracketed JSONPath property, so that "a.b" becomes ['a.b'] and
            // the dot is not read as a path step.
            return "['" + tokenName + "']";
        }
    }
}
