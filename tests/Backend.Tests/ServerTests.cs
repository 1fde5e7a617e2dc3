/*
 * Checks the console server's startup output and its Ping and Guid answers on both endpoints, then
 * the argument checks of a CommunicationServer built in process, apart from the running server.
 */
using System;
using FentaVan.RDS.WCFServices.Server;
using Xunit;

namespace Backend.Tests
{
    [Collection("console server")]
    public class ServerTests
    {
        private readonly ConsoleServer server;

        public ServerTests(ConsoleServer server)
        {
            this.server = server;
        }

        [Fact]
        public void ConsoleServerStartsAndAnswersPingAndGuid()
        {
            Assert.Contains("Git-Info: v6.14.0 - receiver", server.Output);
            Assert.Contains("Server started.", server.Output);
            Assert.True(Publisher.Call(publisher => publisher.Ping()));
            // The publisher's Guid answer is the fixed text PublishingService, not a generated id.
            Assert.Equal("PublishingService", Publisher.Call(publisher => publisher.Guid));
            using (var subscriber = new Subscriber())
            {
                Assert.True(subscriber.Channel.Ping());
            }
        }

        [Fact]
        public void InitRejectsBadOptionsAndStartNeedsInit()
        {
            var communicationServer = new CommunicationServer(null, null);
            // Nothing is initialized yet, so Start has to refuse with InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => communicationServer.Start());

            var publisher = new EndpointOptions { HostName = "Publisher", Port = 7101 };
            // Each call is expected to throw: a subscriber host name equal to the publisher's but
            // for case, a port above 65535, and a blank server host name.
            Assert.Throws<ArgumentException>(() => communicationServer.Init(publisher, new EndpointOptions { HostName = "publisher", Port = 7102 }, "localhost"));
            Assert.Throws<ArgumentException>(() => communicationServer.Init(publisher, new EndpointOptions { HostName = "Subscriber", Port = 65536 }, "localhost"));
            Assert.Throws<ArgumentException>(() => communicationServer.Init(publisher, new EndpointOptions { HostName = "Subscriber", Port = 7102 }, " "));
        }
    }
}
