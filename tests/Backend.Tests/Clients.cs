using System;
using System.Collections.Concurrent;
using System.ServiceModel;
using System.Threading.Tasks;
using FentaVan.RDS.WCFInterface.Contracts;
using FentaVan.RDS.WCFInterface.Contracts.Data;

namespace Backend.Tests
{
    /// <summary>
    /// Calls on net.tcp://localhost:7001/Publisher, each through a channel of its own, since the
    /// server aborts a sender's channel a few seconds after each call.
    /// </summary>
    public static class Publisher
    {
        public static readonly NetTcpBinding Binding = new NetTcpBinding(SecurityMode.None);

        public static T Call<T>(Func<IPublishingService, T> call)
        {
            var channel = Open(() => new ChannelFactory<IPublishingService>(Binding, "net.tcp://localhost:7001/Publisher"), out var factory);
            try
            {
                var result = call(channel);
                factory.Close();
                return result;
            }
            finally
            {
                factory.Abort();
            }
        }

        /// <summary>
        /// Opens a channel of a new factory. Mono's net.tcp listener now and then misses the signal
        /// for a new connection and leaves it unread until another one comes, and Mono's client
        /// waits for the listener's answer without a timeout: so a channel that is not open after
        /// ten seconds is dropped and made anew, three times at most.
        /// </summary>
        public static TChannel Open<TChannel>(Func<ChannelFactory<TChannel>> newFactory, out ChannelFactory<TChannel> factory)
        {
            for (var attempt = 1; ; attempt++)
            {
                factory = newFactory();
                var channel = factory.CreateChannel();
                if (Task.Run(() => ((IClientChannel)channel).Open()).Wait(TimeSpan.FromSeconds(10)))
                {
                    return channel;
                }
                factory.Abort();
                if (attempt == 3)
                {
                    throw new TimeoutException("The channel did not open.");
                }
            }
        }

        public static void Receive(string topicName, string messageTopic, string data)
        {
            Call(publisher =>
            {
                publisher.Receive(new MessageData { TopicName = messageTopic, Data = data }, topicName);
                return true;
            });
        }
    }

    /// <summary>
    /// A client of net.tcp://localhost:7002/Subscriber whose callback queues what it receives.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public sealed class Subscriber : IPublishingService, IDisposable
    {
        private readonly BlockingCollection<Tuple<MessageData, string>> received = new BlockingCollection<Tuple<MessageData, string>>();
        private readonly ChannelFactory<ISubscriptionService> factory;

        public Subscriber()
        {
            Channel = Publisher.Open(() => new DuplexChannelFactory<ISubscriptionService>(new InstanceContext(this), Publisher.Binding, "net.tcp://localhost:7002/Subscriber"), out factory);
        }

        public ISubscriptionService Channel { get; }

        public string Guid { get; } = System.Guid.NewGuid().ToString();

        /// <summary>
        /// The next message and its topic name, or null when none comes within the given seconds.
        /// </summary>
        public Tuple<MessageData, string> Next(int seconds = 10)
        {
            received.TryTake(out var message, TimeSpan.FromSeconds(seconds));
            return message;
        }

        public void Receive(MessageData message, string topicName)
        {
            received.Add(Tuple.Create(message, topicName));
        }

        public bool HasSubscriber(string topicName) => false;

        public bool Ping() => true;

        public ActionResult ReceiveWithAck(MessageData message, string topicName) => null;

        public void Dispose()
        {
            factory.Abort();
        }
    }
}
