/*
 * Checks the watcher report by starting copies of the upstream watcher program: one on port 8020
 * as the watcher API, the others only so that configured URLs answer. Report asks for it through
 * the WatcherService topic and reads the overall result and each URL's result from the XML reply.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Backend.Tests
{
    [Collection("console server")]
    public class WatcherTests
    {
        [Fact]
        public void WatcherReportSaysWhichUpstreamUrlAnswers()
        {
            using (Serve("http://localhost:8020/"))
            using (Serve(ProgramProcess.Setting("ContentDeliveryNetworkURL")))
            {
                // The ContentDeliveryNetworkURL address answers and the other does not; the
                // overall result is true only when every result is.
                Assert.Equal(new[] { "false", "true", "false" }, Report());

                using (Serve(ProgramProcess.Setting("XentryUpdateServiceURL")))
                {
                    Assert.Equal(new[] { "true", "true", "true" }, Report());
                }
            }
        }

        [Fact]
        public void WatcherReportIsAllFalseWhenTheWatcherCannotBeReachedOrAnswersNoJson()
        {
            // Makes sure no watcher from an earlier test still listens, so the request can't be
            // answered.
            ProgramProcess.WaitForPorts(false, 8020);
            Assert.Equal(new[] { "false", "false", "false" }, Report());

            // Port 8020 served without the API's path: the answer is an HTML error page.
            using (Serve("http://localhost:8020/other/"))
            {
                Assert.Equal(new[] { "false", "false", "false" }, Report());
            }
        }

        /// <summary>
        /// The overall result, then each WatchResult's result, as sent to ResponseWatcherService.
        /// </summary>
        private static string[] Report()
        {
            using (var subscriber = new Subscriber())
            {
                subscriber.Channel.Subscribe("ResponseWatcherService");
                Publisher.Receive("WatcherService", "RequestWatcherService", "");
                // Up to 30 seconds, since the server asks the watcher, which tries each URL with a
                // timeout of its own.
                var response = subscriber.Next(30);
                Assert.Equal("ResponseWatcherService", response.Item2);
                Assert.Equal("WatcherResults", response.Item1.TopicName);
                var results = XDocument.Parse(response.Item1.Data).Root;
                return new[] { (string)results.Attribute("overallResult") }
                    .Concat(results.Elements("WatchResult").Select(result => (string)result.Attribute("result"))).ToArray();
            }
        }

        /// <summary>
        /// Serves the URL with another instance of the stand-in, which answers any request.
        /// </summary>
        private static ProgramProcess Serve(string url)
        {
            var server = new ProgramProcess("mono", Path.Combine(ProgramProcess.Bin, "UpstreamWatcher.exe") + " " + url);
            // Waits until the URL's port accepts connections, so the report doesn't run before it
            // answers.
            ProgramProcess.WaitForPorts(true, new Uri(url).Port);
            return server;
        }
    }
}
