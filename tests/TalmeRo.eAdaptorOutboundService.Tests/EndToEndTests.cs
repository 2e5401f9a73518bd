/*
 * Runs the service end to end against a database process started from stubs/SqlServer. That
 * process listens on the port given in the configured connection string and is seeded with one
 * procedure and four recipients. The service host runs in this test process and is called over a
 * WCF channel. xUnit builds ServiceFixture once and shares it across every EndToEndTests case, so
 * delivered files, temp folders and database rows build up across tests. The fixture constructor
 * has to finish seeding, saving RetryPolicyCount and refreshing appSettings before it calls
 * CreateHost. Message builds gzip-compressed shipments whose DataContext decides which seeded
 * recipient they reach. TempFolder gives the per-recipient working folder the assertions inspect.
 */
using Dapper;
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using System.Text;
using System.Threading;
using TalmeRo.eHub.Common;
using Xunit;

namespace TalmeRo.eAdaptorOutboundService.Tests
{
    // The SQL Server stand-in with the schema, seeded rows, and the service started by the start's own CreateHost.
    public class ServiceFixture : IDisposable
    {
        // Enlist=false: after a call, Mono's WCF client leaves an ambient transaction on the caller's thread.
        public readonly string ConnectionString = new SqlConnectionStringBuilder(ConfigurationManager.AppSettings["ConnectionString"]) { Enlist = false }.ConnectionString;
        /// <summary>
        /// Absolute path under the working directory; it is the uri of every working send and the
        /// folder the tests check for arrivals.
        /// </summary>
        public readonly string Delivered = Path.GetFullPath("delivered");
        public readonly IeAdapterStreamedService Client;
        readonly Process sqlServer;
        readonly ServiceHost host;

        public ServiceFixture()
        {
            // Walks up from the build output until it reaches a folder that holds db/schema.sql;
            // paths to the schema and the database program are built from there.
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "db", "schema.sql")))
                root = Path.GetDirectoryName(root);
            // Deletes output left by an earlier run, so checks that a file or error folder exists
            // start from nothing.
            foreach (var folder in new[] { "temp", "logs", "delivered" }.Where(Directory.Exists))
                Directory.Delete(folder, true);
            // Removing the database file lets the schema start empty, so the rows seeded below
            // receive Ids 1, 2, 3… in order. The tests rely on this for ProcedureId 1 and
            // msgpurpose_id 1.
            File.Delete("eHub.sqlite");
            // The build configuration is the parent of the output folder: with
            // .../bin/Debug/<framework>/ it is "Debug", which picks the matching build of the
            // database program.
            var configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;
            var port = new SqlConnectionStringBuilder(ConnectionString).DataSource.Split(',')[1];
            sqlServer = Process.Start(new ProcessStartInfo("dotnet", string.Format("\"{0}\" {1} \"{2}\" \"{3}\"",
                Path.Combine(root, "stubs", "SqlServer", "bin", configuration, "net10.0", "SqlServer.dll"), port,
                "eHub.sqlite", Path.Combine(root, "db", "schema.sql"))) { UseShellExecute = false });
            // Polls the port every 200 ms. The exception filter lets attempts 0 to 99 retry, so
            // after about 20 s the SocketException from the 101st attempt escapes the constructor.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    new TcpClient("127.0.0.1", int.Parse(port)).Close();
                    break;
                }
                catch (SocketException) when (attempt < 100)
                {
                    Thread.Sleep(200);
                }
            }

            Directory.CreateDirectory(Delivered);
            Directory.CreateDirectory("procedures");
            // Overwrite is allowed, so a second run does not fail on the copy left by the first.
            File.Copy("SampleProcedure.dll", Path.Combine("procedures", "SampleProcedure.dll"), true);
            using (var connection = new SqlConnection(ConnectionString))
            {
                // The purposes seeded below hard-code ProcedureId 1, which this row gets in the
                // fresh database.
                connection.Execute("INSERT INTO tblProcedure (dllFile, className, procedureName) VALUES ('SampleProcedure.dll', 'SampleProcedure.FileDelivery', 'Deliver')");
                // The recipient ids are the client id plus the sender, lower-cased. FAILING's send
                // points at a folder that does not exist, so delivery fails there. INACTIVE is
                // seeded with IsActive false.
                foreach (var (recipient, active, uri) in new[] { ("receiverentcmpsrv", true, Delivered), ("failingentcmpsrv", true, Delivered + "-missing"), ("filteredentcmpsrv", true, Delivered), ("inactiveentcmpsrv", false, Delivered) })
                {
                    // MAX(Id) returns the row just inserted, so the four purposes get 1 to 4 and
                    // each tblSend row points at its own purpose.
                    var id = connection.ExecuteScalar<int>("INSERT INTO tblMessagePurposeConfiguration (RecipientId, MessagePurpose, IsActive, ProcedureId) VALUES (@recipient, 'CSH', @active, 1); SELECT MAX(Id) FROM tblMessagePurposeConfiguration", new { recipient, active });
                    connection.Execute("INSERT INTO tblSend (msgpurpose_id, uri, enterprise_id) VALUES (@id, @uri, 'ENT')", new { id, uri });
                }
                connection.Execute("INSERT INTO tblMsgFilter (msgpurpose_id, recipient_id, status) VALUES (-1, 'FILTERED', 1)");
            }

            // Retries on: a file that fails is tried again in a second pass.
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // Changes the test assembly's configuration file on disk; RefreshSection makes later
            // AppSettings reads see the new value instead of a cached one.
            config.AppSettings.Settings["RetryPolicyCount"].Value = "2";
            config.Save();
            ConfigurationManager.RefreshSection("appSettings");

            host = Program.CreateHost();
            host.Open();
            Client = Connect(ConfigurationManager.AppSettings["ServiceUserName"], ConfigurationManager.AppSettings["ServicePassword"]);
        }

        public IeAdapterStreamedService Connect(string userName, string password)
        {
            // Reuses the host's first endpoint binding and base address so that client and service
            // agree on transport and security.
            var factory = new ChannelFactory<IeAdapterStreamedService>(host.Description.Endpoints[0].Binding,
                new EndpointAddress(host.BaseAddresses[0], EndpointIdentity.CreateDnsIdentity("localhost")));
            factory.Credentials.UserName.UserName = userName;
            factory.Credentials.UserName.Password = password;
            // The client is handed the service's own certificate, and chain validation is switched
            // off, so no certificate store lookup is needed.
            factory.Credentials.ServiceCertificate.DefaultCertificate = host.Description.Behaviors.Find<ServiceCredentials>().ServiceCertificate.Certificate;
            factory.Credentials.ServiceCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.None;
            return factory.CreateChannel();
        }

        public void Dispose()
        {
            // Abort ends the host without waiting for open sessions; killing the process leaves
            // eHub.sqlite behind, and the next constructor deletes it.
            host.Abort();
            sqlServer.Kill();
        }
    }

    public class EndToEndTests : IClassFixture<ServiceFixture>
    {
        readonly ServiceFixture fixture;

        public EndToEndTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        // A Universal Shipment from the sender ENT/CMP/SRV (or another), gzip-compressed as eAdaptor sends it.
        static eHubGatewayMessage Message(string clientId, string fileName, string sender = "ENTCMPSRV")
        {
            // The sender is cut 3/3/rest: "ENTCMPSRV" gives EnterpriseID ENT, Code CMP, ServerID
            // SRV, and "CCPBNEBNE" gives CCP, BNE, BNE. A sender shorter than six characters
            // throws.
            var xml = string.Format("<UniversalShipment xmlns=\"http://www.cargowise.com/Schemas/Universal/2011/11\"><Shipment><DataContext>" +
                                    "<DataProvider>{0}</DataProvider><EnterpriseID>{1}</EnterpriseID><Company><Code>{2}</Code></Company><ServerID>{3}</ServerID>" +
                                    "</DataContext></Shipment></UniversalShipment>", clientId, sender.Substring(0, 3), sender.Substring(3, 3), sender.Substring(6));
            var compressed = new MemoryStream();
            // The using block must close before ToArray so that GZipStream writes its final block.
            // ToArray still works on the MemoryStream after the gzip stream closes it.
            using (var gzip = new GZipStream(compressed, CompressionMode.Compress))
            {
                gzip.Write(Encoding.UTF8.GetBytes(xml), 0, Encoding.UTF8.GetByteCount(xml));
            }
            // EmailSubject "CSH" matches the MessagePurpose of every seeded configuration; each
            // message gets a fresh tracking ID.
            return new eHubGatewayMessage { ApplicationCode = "UDM", ClientID = clientId, EmailSubject = "CSH", FileName = fileName, MessageTrackingID = Guid.NewGuid().ToString(), MessageStream = compressed.ToArray() };
        }

        static string TempFolder(string clientId, string sender = "entcmpsrv")
        {
            // For ("RECEIVER") this gives temp/receiver_entcmpsrv_-_CSH.
            return Path.Combine("temp", clientId.ToLower() + "_" + sender + "_-_CSH");
        }

        [Fact]
        public void Ping_answers_true_to_the_configured_user_only()
        {
            Assert.True(fixture.Client.Ping());
            // A wrong password must fault with the service's own message rather than a transport
            // error.
            var refused = Assert.Throws<FaultException>(() => fixture.Connect(ConfigurationManager.AppSettings["ServiceUserName"], "wrong").Ping());
            Assert.Equal("ClientID or Password invalid.", refused.Message);
        }

        [Fact]
        public void SendStream_delivers_what_has_a_procedure_and_keeps_the_failures_in_the_error_folder()
        {
            // One batch carries two files that both end as good.xml, one file for the failing
            // recipient, and one for a client with no configuration.
            fixture.Client.SendStream(new SendStreamRequest
            {
                Messages = new[] { Message("RECEIVER", "good.xml"), Message("RECEIVER", "exports/good.xml"), Message("FAILING", "failing.xml"), Message("NOBODY", "norecord.xml") }
            });

            Assert.True(File.Exists(Path.Combine(fixture.Delivered, "good.xml")));
            // The second good.xml is expected to arrive under a numbered name rather than
            // overwrite the first.
            Assert.True(File.Exists(Path.Combine(fixture.Delivered, "good_1.xml")));
            Assert.False(File.Exists(Path.Combine(TempFolder("RECEIVER"), "good.xml")));
            // With retries on, a failing file ends up in the error subfolder and no longer sits in
            // the temp folder.
            Assert.True(File.Exists(Path.Combine(TempFolder("FAILING"), "error", "failing.xml")));
            Assert.False(File.Exists(Path.Combine(TempFolder("FAILING"), "failing.xml")));
            Assert.True(File.Exists(Path.Combine(TempFolder("NOBODY"), "error", "norecord.xml")));
            // The log folder and date come from the client and UTC today.
            var logFile = Path.Combine("logs", "RECEIVER_()_-_CSH", DateTime.UtcNow.ToString("yyyyMMdd") + ".log");
            Assert.True(File.Exists(logFile));
            using (var connection = new SqlConnection(fixture.ConnectionString))
            {
                // msgpurpose_id 1 is the RECEIVER purpose, seeded first.
                Assert.Equal(1, connection.ExecuteScalar<int>("SELECT COUNT(*) FROM tblLogs WHERE logfile = @logFile AND msgpurpose_id = 1", new { logFile }));
                var reprocessed = connection.Query<string>("SELECT filename FROM tblReprocessMessage_CM").ToList();
                // Only the FAILING file is queued for reprocessing; the NOBODY file in the error
                // folder is not.
                Assert.Equal(Path.Combine(TempFolder("FAILING"), "error", "failing.xml"), Assert.Single(reprocessed));
            }
        }

        /// <summary>
        /// Each case puts a skipped message ahead of a RECEIVER message in the same batch. The
        /// second delivery shows that skipping one message does not stop the rest.
        /// </summary>
        [Theory]
        [InlineData("FILTERED", "ENTCMPSRV")]   // a tblMsgFilter row with msgpurpose_id -1 for the client
        [InlineData("INACTIVE", "ENTCMPSRV")]   // an inactive message purpose
        [InlineData("LOGIXBOARD", "CCPBNEBNE")] // a logixboard client sent by ccpbnebne is disregarded
        public void SendStream_leaves_filtered_messages_unprocessed_and_delivers_the_rest_of_the_batch(string clientId, string sender)
        {
            fixture.Client.SendStream(new SendStreamRequest { Messages = new[] { Message(clientId, clientId + ".xml", sender), Message("RECEIVER", "after-" + clientId + ".xml") } });

            Assert.False(File.Exists(Path.Combine(fixture.Delivered, clientId + ".xml")));
            Assert.True(File.Exists(Path.Combine(fixture.Delivered, "after-" + clientId + ".xml")));
            // No error folder means the skipped message counted as filtered, not as a failure.
            Assert.False(Directory.Exists(Path.Combine(TempFolder(clientId, sender.ToLower()), "error")));
        }
    }
}
