/*
 * Tests the service's reflection-based procedure call, its checks on models, folder validation and
 * the failure mail. Test parallelisation is off for the whole assembly, so tests that set the
 * static GlobalVariables, or share the working folder, database and configuration, never overlap.
 * Mail is received by an in-process netDumbster SMTP server whose port is read back from its
 * configuration.
 */
using Library.Email;
using Library.Models;
using netDumbster.smtp;
using Serilog;
using Serilog.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using TalmeRo.eAdaptorOutboundService.Extensions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalmeRo.eAdaptorOutboundService.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// A logger with no sinks, passed wherever a Logger argument is needed.
        /// </summary>
        static readonly Logger log = new LoggerConfiguration().CreateLogger();

        [Fact]
        public async Task InvokeMethod_returns_Failed_with_the_message_when_the_procedure_dll_cannot_be_loaded()
        {
            // These are statics, so the values stay set for later tests. Missing.dll does not
            // exist in the temp folder, so loading the procedure fails.
            GlobalVariables.AppPath = Path.GetTempPath();
            GlobalVariables.Errorlogfile = Path.Combine(Path.GetTempPath(), "eAdaptorOutboundService.Tests.error.log");
            var model = new RecipientIntegrationModel
            {
                procedures = new List<tblProcedure> { new tblProcedure { dllFile = "Missing.dll", className = "Missing.Procedure", procedureName = "Deliver" } }
            };

            var (result, message) = await eAdaptorOutboundService.InvokeMethod<(InvokeMethodReturn, string)>(log, model, "file.xml", log, model);

            Assert.Equal(InvokeMethodReturn.Failed, result);
            // A load failure comes back as a Failed result with a prefixed message rather than an
            // exception.
            Assert.StartsWith("ProcedureName(Invoke Method): ", message);
        }

        [Fact]
        public async Task InvokeModelMethod_throws_on_a_model_with_no_procedures()
        {
            // Null procedures and an empty list fail with different messages.
            Assert.Equal("Null Procedure", (await Assert.ThrowsAsync<Exception>(() => new RecipientIntegrationModel().InvokeModelMethod(log, "."))).Message);
            var empty = new RecipientIntegrationModel { procedures = new List<tblProcedure>() };
            Assert.Equal("Procedure count must be greater than zero.", (await Assert.ThrowsAsync<Exception>(() => empty.InvokeModelMethod(log, "."))).Message);
        }

        [Fact]
        public void ValidateDirectory_faults_for_a_folder_that_does_not_exist()
        {
            // A new GUID under the temp folder names a folder that does not exist.
            var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

            Assert.Throws<FaultException>(() => new eAdaptorOutboundService().ValidateDirectory(missing));
        }

        [Fact]
        public void Failure_mail_lists_each_failed_file_with_its_error_in_html_to_every_address()
        {
            var errorFiles = new List<ErrorFile>
            {
                new ErrorFile { filename = "shipment-1.xml", model = new RecipientIntegrationModel { errormsg = "Destination folder not found" } },
                new ErrorFile { filename = "shipment-2.xml", model = new RecipientIntegrationModel { errormsg = "Integration Record Not Found." } }
            };
            using (var smtp = SimpleSmtpServer.Start())
            {
                IEmailProvider emailProvider = new EmailProvider("127.0.0.1", smtp.Configuration.Port, "integration", "secret", log);
                // The final true requests an HTML body.
                emailProvider.Send(new List<string> { "ops@mailer.example", "support@mailer.example" }, "noreply@mailer.example", "Failed files", Helper.getBody(errorFiles, log), true);

                var mail = Assert.Single(smtp.ReceivedEmail);
                // Both recipients must appear in a single mail, in the order given.
                Assert.Equal(new[] { "ops@mailer.example", "support@mailer.example" }, mail.ToAddresses.Select(a => a.Address));
                Assert.Contains("Content-Type: text/html", mail.Data);
                // The first MIME part must name each failed file and its errormsg.
                var body = mail.MessageParts[0].BodyData;
                foreach (var item in errorFiles)
                {
                    Assert.Contains(item.filename, body);
                    Assert.Contains(item.model.errormsg, body);
                }
            }
        }
    }
}
