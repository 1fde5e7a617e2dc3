/*
 * Tests the release queries answered on the DeviceReporter topic by writing rows straight into the
 * server's PostgreSQL tables and reading the JSON reply a subscriber of ResponseDeviceReporter
 * gets. Each test owns rows with checksums starting with test-, fod ids of 9000 and up and the
 * TESTAPP app type, and the same cleanup runs before and after every test.
 */
using System;
using System.Collections.Generic;
using FentaVan.RDS.WCFInterface.Contracts.Data;
using FentaVan.RDS.WCFServices.Database.Data;
using Newtonsoft.Json;
using Npgsql;
using Xunit;

namespace Backend.Tests
{
    [Collection("console server")]
    public class ReleaseTests : IDisposable
    {
        private readonly ConsoleServer server;

        public ReleaseTests(ConsoleServer server)
        {
            this.server = server;
            // Cleans up before the test as well, so rows left by a run killed before its Dispose
            // can't change the result.
            Dispose();
        }

        public void Dispose()
        {
            Execute("DELETE FROM xentryreleases WHERE checksum LIKE @test; DELETE FROM filesondisc WHERE checksum LIKE @test;" +
                    " DELETE FROM fod WHERE tid >= @tid; DELETE FROM apptypeinfo WHERE releasetype = @apptype;",
                ("test", "test-%"), ("tid", 9000), ("apptype", "TESTAPP"));
        }

        [Fact]
        public void RequestCompleteTasksSendsTheNewestXdpadRelease()
        {
            AddRelease("test-old", "XDPAD", "901.9", "READY_TO_DOWNLOAD", 9001, "Complete", @"old\file.zip");
            // The test expects 901.10 to win over 901.9, so versions compare as numbers and not as
            // text; the path \new\file.zip is expected as releases/new/file.zip after the prefix.
            AddRelease("test-new", "XDPAD", "901.10", "READY_TO_INSTALL", 9002, "Complete", @"\new\file.zip");

            var response = Request("RequestCompleteTasks", "device-1");

            Assert.Equal("device-1", response.TopicName);
            var release = Assert.Single(JsonConvert.DeserializeObject<List<ReleaseData>>(response.Data));
            Assert.Equal("test-new", release.Checksum);
            Assert.Equal(ProgramProcess.Setting("DownloadURIPrefix") + "releases/new/file.zip", release.DownloadUri);
            Assert.Equal(EReleaseState.ReadyToInstall, release.ReleaseState);
            // 1500000000000 ms after the Unix epoch is 2017-07-14 02:40:00 UTC, the validfrom
            // value that AddRelease writes.
            Assert.Equal(new DateTime(2017, 7, 14, 2, 40, 0, DateTimeKind.Utc), release.ValidFrom.ToUniversalTime());
            Assert.Equal(ETaskState.Complete, release.TaskState);
            Assert.Equal(100, release.Progress);
        }

        [Fact]
        public void RequestCompleteTasksV2SendsTheNewestCompleteReleaseOfTheAppType()
        {
            // The request names the app type by its display name, Test App, so the server needs
            // this row to map it to the TESTAPP release type.
            Execute("INSERT INTO apptypeinfo (releasetype, name) VALUES (@releasetype, @name);", ("releasetype", "TESTAPP"), ("name", "Test App"));
            AddRelease("test-v2-a", "TESTAPP", "3.9", "READY_TO_INSTALL", 9011, "Complete", "a.zip");
            AddRelease("test-v2-b", "TESTAPP", "3.10", "READY_TO_INSTALL", 9012, "Complete", "b.zip");
            // The Pending release has the highest version, so the expected answer 3.10 shows that
            // only Complete tasks count.
            AddRelease("test-v2-c", "TESTAPP", "3.11", "READY_TO_INSTALL", 9013, "Pending", "c.zip");
            const string request = "{\"AppType\": \"Test App\"}";

            var response = Request("RequestCompleteTasksV2", request);

            var release = Assert.Single(JsonConvert.DeserializeObject<List<ReleaseDataV2>>(response.Data));
            Assert.Equal("test-v2-b", release.Checksum);
            Assert.Equal("3.10", release.Version);
            Assert.Equal(ProgramProcess.Setting("DownloadURIPrefix") + "releases/b.zip", release.DownloadUri);

            // ReceiveWithAck is expected to return the same JSON the subscriber got, and for an
            // unhandled message topic to hand back the data it was sent.
            var acknowledged = ReceiveWithAck("RequestCompleteTasksV2", request);
            Assert.Equal(EResultState.Okay, acknowledged.State);
            Assert.Equal(response.Data, acknowledged.Data);
            Assert.Equal("payload", ReceiveWithAck("Other", "payload").Data);
        }

        [Fact]
        public void AnUnknownStatusIsLoggedAndGivesAnEmptyList()
        {
            // BOGUS matches no release state, so the row is expected to be left out with a log
            // line instead of failing the reply.
            AddRelease("test-bad", "XDPAD", "902.0", "BOGUS", 9021, "Complete", "bad.zip");

            var response = Request("RequestCompleteTasks", "device-2");

            Assert.Equal("[]", response.Data);
            Assert.Contains("Could not find ReleaseState for BOGUS", server.Output);
        }

        private static MessageData Request(string messageTopic, string data)
        {
            using (var subscriber = new Subscriber())
            {
                // Subscribe is a request-reply call, so the subscription exists before the request
                // is published and the answer can't come too early.
                subscriber.Channel.Subscribe("ResponseDeviceReporter");
                Publisher.Receive("DeviceReporter", messageTopic, data);
                var response = subscriber.Next();
                Assert.Equal("ResponseDeviceReporter", response.Item2);
                return response.Item1;
            }
        }

        private static ActionResult ReceiveWithAck(string messageTopic, string data)
        {
            return Publisher.Call(publisher => publisher.ReceiveWithAck(new MessageData { TopicName = messageTopic, Data = data }, "DeviceReporter"));
        }

        private static void AddRelease(string checksum, string appType, string version, string status, int tid, string state, string fileName)
        {
            // The release row, its file row and its task row share the checksum and tid; validfrom
            // and validtill are Unix milliseconds.
            Execute("INSERT INTO xentryreleases (checksum, name, signature, validfrom, validtill, status, size, installedsizesetup, fullpath, apptype, version)" +
                    " VALUES (@checksum, @checksum, 'signature', 1500000000000, 1600000000000, @status, 10, 20, @fileName, @apptype, @version);" +
                    " INSERT INTO filesondisc (tid, checksum, filename) VALUES (@tid, @checksum, @fileName);" +
                    " INSERT INTO fod (tid, state) VALUES (@tid, @state);",
                ("checksum", checksum), ("status", status), ("fileName", fileName), ("apptype", appType), ("version", version), ("tid", tid), ("state", state));
        }

        private static void Execute(string sql, params (string Name, object Value)[] parameters)
        {
            // Enlist=false keeps Npgsql from joining an ambient System.Transactions transaction;
            // each call opens a new connection and runs its statements as one command.
            using (var connection = new NpgsqlConnection(ProgramProcess.Setting("DBConnString") + ";Enlist=false"))
            using (var command = new NpgsqlCommand(sql, connection))
            {
                foreach (var parameter in parameters)
                {
                    command.Parameters.AddWithValue(parameter.Name, parameter.Value);
                }
                connection.Open();
                command.ExecuteNonQuery();
            }
        }
    }
}
