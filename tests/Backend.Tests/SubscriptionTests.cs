/*
 * Drives the relay through the running console server with several callback clients: delivery to
 * every subscriber of a topic, removal by guid, dropping of subscribers that fail or lapse, and
 * the relay of device states.
 */
using System.Threading;
using Xunit;

namespace Backend.Tests
{
    [Collection("console server")]
    public class SubscriptionTests
    {
        private readonly ConsoleServer server;

        public SubscriptionTests(ConsoleServer server)
        {
            this.server = server;
        }

        [Fact]
        public void SubscribersOfATopicGetItsMessagesUntilTheyUnsubscribe()
        {
            using (var first = new Subscriber())
            using (var second = new Subscriber())
            using (var other = new Subscriber())
            {
                first.Channel.Subscribe("Relay");
                // The second Subscribe by the same client is expected to add nothing: first gets a
                // single copy.
                first.Channel.Subscribe("Relay");
                second.Channel.Subscribe("Relay");
                other.Channel.Subscribe("OtherRelay");
                Assert.True(Publisher.Call(publisher => publisher.HasSubscriber("Relay")));

                Publisher.Receive("Relay", "news", "hello");

                foreach (var subscriber in new[] { first, second })
                {
                    var message = subscriber.Next();
                    Assert.Equal("Relay", message.Item2);
                    Assert.Equal("news", message.Item1.TopicName);
                    Assert.Equal("hello", message.Item1.Data);
                }
                // One second is enough to show that first gets no second copy and the OtherRelay
                // client gets nothing.
                Assert.Null(first.Next(1));
                Assert.Null(other.Next(1));

                // Unsubscribing goes by the guid passed, not by the calling client: other removes
                // first and then second.
                other.Channel.UnSubscribe("Relay", first.Guid);
                Assert.True(Publisher.Call(publisher => publisher.HasSubscriber("Relay")));
                other.Channel.UnSubscribe("Relay", second.Guid);
                Assert.False(Publisher.Call(publisher => publisher.HasSubscriber("Relay")));
            }
        }

        [Fact]
        public void SubscribersAreDroppedWhenTheirCallbackFailsOrTheyLapse()
        {
            using (var failing = new Subscriber())
            {
                failing.Channel.Subscribe("Failing");
                failing.Dispose();
                // The subscriber's channel is aborted, so this delivery fails and the server is
                // expected to drop it within two seconds.
                Publisher.Receive("Failing", "news", "lost");
                Thread.Sleep(2000);
                Assert.False(Publisher.Call(publisher => publisher.HasSubscriber("Failing")));
            }

            using (var lapsing = new Subscriber())
            {
                lapsing.Channel.Subscribe("Lapse");
                // After eleven idle seconds the subscription still shows, and the test expects the
                // next delivery not to arrive and to remove it.
                Thread.Sleep(11000);
                Assert.True(Publisher.Call(publisher => publisher.HasSubscriber("Lapse")));

                Publisher.Receive("Lapse", "news", "too late");

                Assert.Null(lapsing.Next(2));
                Assert.False(Publisher.Call(publisher => publisher.HasSubscriber("Lapse")));
            }
        }

        [Fact]
        public void DeviceStateIsRelayedAndItsIdRead()
        {
            using (var subscriber = new Subscriber())
            {
                subscriber.Channel.Subscribe("DeviceStateReceiver");

                // The topic name says device-7 while the payload's Id says device-8; the data is
                // expected through unchanged and the mismatch logged.
                Publisher.Receive("DeviceStateReceiver", "device-7", "{\"Id\": \"device-8\", \"State\": \"Ready\"}");

                var message = subscriber.Next();
                Assert.Equal("device-8", Newtonsoft.Json.Linq.JObject.Parse(message.Item1.Data)["Id"].ToString());
                Assert.Contains("Topic name 'device-7' for device state does not match device id device-8", server.Output);
            }
        }
    }
}
