/*
 * Keeps a process-wide registry of publishing callbacks, grouped by topic name and then by
 * subscriber Guid, behind one lock. SubscriptionService adds entries through AddSubscriber and
 * removes them through RemoveSubscriber. RemoveSubscriber also closes the stored channel and drops
 * a topic once it is empty. GetAllSubscribers and GetSubscribers first call RemoveOldSubscribers,
 * which expires every entry added more than 10 seconds earlier. They then return copies of the
 * callbacks, so callers can use them outside the lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using log4net;
using FentaVan.RDS.WCFInterface.Contracts;

namespace FentaVan.RDS.WCFServices.Services
{
    internal class Filter
    {
        /// <summary>
        /// One subscription entry: the callback used to publish, the channel it arrived on (kept so
        /// it can be closed on removal), and when it was added.
        /// </summary>
        private struct PublishingService
        {
            public DateTime TimeStamp;
            public IPublishingService Service;
            public IContextChannel Channel;
        }

        /// <summary>
        /// Link Topic <=> (SubscriberGUID <=> Service)
        /// </summary>
        static readonly Dictionary<string, Dictionary<string, PublishingService>> SubscribersList = new Dictionary<string, Dictionary<string, PublishingService>>();

        /// <summary>
        /// Guards every read and write of SubscribersList. The nested Dictionary instances give no
        /// thread safety of their own.
        /// </summary>
        static readonly object Locker = new object();
        private static readonly ILog Logger = LogManager.GetLogger(typeof(Filter));

        /// <summary>
        /// Every member is static, so all callers share the one registry.
        /// </summary>
        protected Filter()
        {
        }

        internal static bool HasSubscriber(string topicName)
        {
            lock (Locker)
            {
                // A topic key exists only while it has at least one subscriber, because emptied
                // topics are removed. Unlike the getters, this check does not prune expired
                // entries first.
                return SubscribersList.ContainsKey(topicName);
            }
        }

        internal static IEnumerable<IPublishingService> GetAllSubscribers()
        {
            // Expired entries are pruned first, so the result leaves out entries older than 10
            // seconds at this moment.
            RemoveOldSubscribers();
            lock (Locker)
            {
                // A fresh list is built under the lock so callers can enumerate it after release
                // while other threads change SubscribersList.
                var listOfServices = new List<IPublishingService>();
                foreach (var publishingServices in SubscribersList.Select(topic => topic.Value))
                {
                    listOfServices.AddRange(publishingServices.Select(servicePair => servicePair.Value).Select(service => service.Service));
                }
                return listOfServices;
            }
        }

        internal static Dictionary<string, IPublishingService> GetSubscribers(string topicName)
        {
            RemoveOldSubscribers();
            lock (Locker)
            {
                // Returns a copy keyed by subscriber Guid. An unknown topic yields an empty
                // dictionary rather than null.
                var listOfServices = new Dictionary<string, IPublishingService>();
                if (!SubscribersList.ContainsKey(topicName))
                {
                    return listOfServices;
                }
                foreach (var element in SubscribersList[topicName])
                {
                    listOfServices[element.Key] = element.Value.Service;
                }
                return listOfServices;
            }
        }

        internal static void AddSubscriber(string topicName, IPublishingService subscriberCallbackReference, IContextChannel channel)
        {
            lock (Locker)
            {
                // Entries are keyed by the Guid the callback reports. A repeat subscribe with the
                // same Guid to the same topic is ignored and keeps the first entry's time stamp
                // and channel.
                var guid = subscriberCallbackReference.Guid;
                if (SubscribersList.ContainsKey(topicName))
                {
                    if (SubscribersList[topicName].ContainsKey(guid))
                    {
                        return;
                    }

                    SubscribersList[topicName].Add(guid, new PublishingService { Service = subscriberCallbackReference,  TimeStamp = DateTime.Now, Channel = channel });
                    Logger.Info("Added subscriber " + guid + " for topic: " + topicName + ".");
                    return;
                }

                // The first subscriber for a topic creates that topic's inner dictionary.
                var servicesForTopic = new Dictionary<string, PublishingService>
                {
                    {guid, new PublishingService { Service = subscriberCallbackReference, TimeStamp = DateTime.Now, Channel = channel }}
                };
                SubscribersList.Add(topicName, servicesForTopic);
                Logger.Info("Added subscriber " + guid + " for topic: " + topicName + ".");
            }
        }

        internal static void RemoveSubscriber(string topicName, string guid)
        {
            lock (Locker)
            {
                if (!SubscribersList.ContainsKey(topicName))
                {
                    return;
                }
                var servicesForTopic = SubscribersList[topicName];
                if (!servicesForTopic.ContainsKey(guid))
                {
                    return;
                }

                // The channel is read before the entry is removed so it can still be closed
                // afterwards.
                var channel = servicesForTopic[guid].Channel;
                servicesForTopic.Remove(guid);
                // Channels under the TestClient topic are left open. Other channels are aborted,
                // then closed with a 10 second timeout and disposed.
                if (channel != null && topicName != "TestClient")
                {
                    Logger.Info($"Try to close connection {channel.RemoteAddress}");
                    channel.Abort();
                    channel.Close(TimeSpan.FromSeconds(10));
                    (channel as IDisposable)?.Dispose();
                }
                Logger.Info("[Filter] Removed subscriber " + guid + " for topic: " + topicName + ".");
                // The topic itself is removed when its last subscriber goes, which keeps
                // HasSubscriber accurate.
                if (servicesForTopic.Any())
                {
                    return;
                }

                SubscribersList.Remove(topicName);
                Logger.Info("[Filter] Removed topic: " + topicName + ".");
            }
        }

        public static void RemoveOldSubscribers()
        {
            // Expired pairs are collected under the lock and removed afterwards, because removing
            // entries while enumerating the dictionary would throw.
            var removeList = new List<Tuple<string, string>>();

            lock (Locker)
            {
                foreach (var topic in SubscribersList)
                {
                    var topicName = topic.Key;
                    var subscribers = topic.Value;
                    // An entry expires strictly after 10 seconds. Added at time t, it is kept at
                    // exactly t+10s and collected at any moment past that.
                    removeList.AddRange(
                        subscribers
                            .Where(servicePair => DateTime.Now - servicePair.Value.TimeStamp > TimeSpan.FromSeconds(10))
                            .Select(servicePair => new Tuple<string, string>(topicName, servicePair.Key)));
                }
            }

            foreach (var tuple in removeList)
            {
                // Each removal re-checks presence under the lock, so a pair already removed by
                // another thread is skipped silently.
                RemoveSubscriber(tuple.Item1, tuple.Item2);
            }
        }
    }
}
