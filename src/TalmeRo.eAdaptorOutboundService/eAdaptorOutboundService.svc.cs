/*
 * Receives a batch of streamed gateway messages through a WCF operation, decodes each one, reads
 * routing keys from its XML and writes it to a per-recipient temp folder. It then matches each
 * saved file against message-purpose configuration loaded from SQL Server and runs the configured
 * procedures on it. SendStream drives the whole call: it loads app settings into GlobalVariables,
 * fills the configuration through SetIntegrationModel, saves files with getKeyFiles and
 * saveXMLFile, then blocks on InitiateIntegration. That method resolves settings per file with
 * GetRecipientSettings and runs procedures through InvokeMethod. It then copies failed files to
 * error and reprocess folders, records them in a table and emails a summary. The instance fields
 * constring and RetryPolicyCount are set by SendStream and read by the later methods, so
 * SendStream must run first.
 */
using TalmeRo.eAdaptorOutboundService.Extensions;
using TalmeRo.eHub.Common;
using TalmeRo.eHub.Common.Extensions;
using Dapper;
using Library;
using Library.Email;
using Library.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using Serilog.Core;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Xml;

namespace TalmeRo.eAdaptorOutboundService
{
    /// <summary>
    /// Service implementation whose instance fields carry per-call state between SendStream and the
    /// helpers it calls. Each SendStream call rewrites those fields before use.
    /// </summary>
    public class eAdaptorOutboundService : IeAdapterStreamedService
    {
        /// <summary>
        /// Number of passes InitiateIntegration makes over the saved files. It is read from the
        /// "RetryPolicyCount" setting, lowered by one after each pass when file deletion is on, and
        /// forced to zero when deletion is off.
        /// </summary>
        int RetryPolicyCount = default;
        /// <summary>
        /// Connection string from the "ConnectionString" setting. It is used by
        /// SetIntegrationModel, by the tblLogs write in GetRecipientSettings and by the reprocess
        /// insert. It stays empty until SendStream assigns it.
        /// </summary>
        string constring = string.Empty;
        /// <summary>
        /// Holds the id of the hosting process, captured at the start of each SendStream call.
        /// </summary>
        int process_id = 0;
        /// <summary>
        /// Returns true with no side effects, so a caller can check that the endpoint answers.
        /// </summary>
        public bool Ping()
        {
            return true;
        }
        /// <summary>
        /// Handles one batch end to end. Configuration and log setup run before the try block, so a
        /// missing setting or a failing folder helper there escapes to the caller. Any exception
        /// inside the try is logged and swallowed, so the caller sees no fault. Steps run in order:
        /// load settings, load DB configuration, write every message to disk, then integrate. A
        /// disk-full condition on any message stops the call before integration.
        /// </summary>
        public void SendStream(SendStreamRequest request)
        {
            Process currentProcess = Process.GetCurrentProcess();
            string emailsubject = string.Empty;
            process_id = currentProcess.Id;
            string separator = "_-_";
            var integrationModel = new IntegrationModel();
            var recipientModel = new RecipientIntegrationModel();

            // The settings collection is published globally so that static helpers and the other
            // methods read the same values this call uses.
            GlobalVariables.appsettings = ConfigurationManager.AppSettings;
            // Names the log folder after the first message only. For example, ClientID "ABC",
            // caller identity "svc" and subject "Invoice" give "ABC_(svc)_-_Invoice". An empty
            // batch gives "emptyclientid". Every message in the batch then logs into that one
            // folder.
            var recipientid = request.Messages.Count() >= 1 ? request.Messages[0].ClientID + "_(" + OperationContext.Current.ServiceSecurityContext.PrimaryIdentity.Name + ")" + separator + request.Messages[0].EmailSubject : "emptyclientid";

            // The name is made file-system safe and joined under LogsFolder. The path returned by
            // isDirectoryExist becomes the log folder.
            recipientid = Path.Combine(GlobalVariables.appsettings["LogsFolder"], (recipientid ?? "").ToSafeFileName()).isDirectoryExist();
            // One log file per UTC day inside the recipient folder, named from the yyyyMMdd date
            // followed by ".log".
            var logFilename = Path.Combine(recipientid, DateTime.UtcNow.ToString("yyyyMMdd")) + ".log";

            // The per-call logger writes to that daily file and is disposed when the using block
            // ends, which flushes it.
            using (var log = new LoggerConfiguration()
          .WriteTo.File(logFilename,
            outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
          .CreateLogger())
            {
                // The shared "Error" subfolder of LogsFolder is prepared before its daily file
                // path is stored, because every catch block in this class writes there.
                Path.Combine(GlobalVariables.appsettings["LogsFolder"], "Error").isDirectoryExist();
                GlobalVariables.Errorlogfile = Path.Combine(GlobalVariables.appsettings["LogsFolder"], @"Error", DateTime.UtcNow.ToString("yyyyMMdd")) + ".log";
                GlobalVariables.EnableFileDeletion = GlobalVariables.appsettings["EnableFileDeletion"].ToSafeBoolean();
                GlobalVariables.AppPath = GlobalVariables.appsettings["AppPath"];
                // Recipients of alert emails, split on ";" with empty entries dropped. For
                // example, "a;;b;" yields two entries.
                GlobalVariables.Emails = GlobalVariables.appsettings["Emails"].Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                RetryPolicyCount = GlobalVariables.appsettings["RetryPolicyCount"].ToSafeInt();

                // Must be set before SetIntegrationModel runs, because that method opens its
                // connection from this field.
                constring = GlobalVariables.appsettings["ConnectionString"];


                try
                {
                    var SenderID = OperationContext.Current.ServiceSecurityContext.PrimaryIdentity.Name;
                    var clientid = string.Empty;
                    var tempfolder = string.Empty;
                    int counter = 0;
                    // Loads every configuration table into integrationModel once for the whole
                    // batch. counter ends up as the number of attempts made, including retries
                    // after login failures. The boolean result is not checked here; only the
                    // counter is logged.
                    SetIntegrationModel(log, ref counter, ref integrationModel);
                    log.Information("Connection USE        : " + (string.IsNullOrEmpty(constring) ? "not configured" : "configured"));
                    log.Information(string.Format("Reconnection counter  : {0}", counter));
                    log.Information("Send Stream Start");
                    // Saved file paths grouped by the KeyFiles object built for each message.
                    // Whether two messages share an entry depends on how KeyFiles compares as a
                    // dictionary key.
                    var msgFiles = new Dictionary<KeyFiles, List<string>>();

                    // Starts at 1 and is raised by saveXMLFile for each written file. After n
                    // writes it is n+1. Messages skipped by the sender-key rule do not raise it,
                    // so the progress line can repeat a number.
                    var msgCount = 1;
                    var isDiskFull = false;
                    // Collects files that could not be written, for the disk-full email.
                    List<ErrorFile> errorfiles_diskfull = new List<ErrorFile>();
                    foreach (eHubGatewayMessage message in request.Messages)
                    {
                        log.Information(string.Format("Message {0} of {1}", msgCount, request.Messages.Count()));
                        clientid = message.ClientID;
                        var filename = message.FileName;
                        // Fallback name when the sender gave none. The format puts ClientID first,
                        // so ClientID "ABC" and tracking id "42" give "Message_ABC_42.xml".
                        if (string.IsNullOrEmpty(filename))
                            filename = string.Format("Message_{1}_{0}.xml", message.MessageTrackingID, clientid);

                        // Keeps only the file-name part, so any directory the sender included
                        // cannot move the file out of the temp folder chosen below.
                        filename = Path.GetFileName(filename);
                        var extension = Path.GetExtension(filename);

                        // A name with no extension gets ".xml", so "report" becomes "report.xml".
                        if (string.IsNullOrEmpty(extension))
                            filename += ".xml";

                        // The stream is decoded here only to read the XML text for key extraction.
                        // saveXMLFile decodes MessageStream again to write the bytes.
                        StreamReader readFile = new StreamReader(message.MessageStream.DecodeAndDecompress());
                        var xmlfile = readFile.ReadToEnd();
                        // Extracts enterprise, company, server and data-source values from the
                        // XML. Any value not found comes back as an empty string.
                        var key = getKeyFiles(log, xmlfile, clientid);

                        // Temp subfolder name: lowercased recipient, "_", the joined sender parts,
                        // the separator and the trimmed subject. Recipient "ABC", enterprise
                        // "ENT", company "CO", server "SRV" and subject " Invoice " give
                        // "abc_entcosrv_-_Invoice". InitiateIntegration splits this name on the
                        // separator to recover the subject. A null EmailSubject throws here, and
                        // the outer catch then ends the whole batch.
                        var recipientwithxmldetails = (key.recipientid.ToLower() + "_" + key.entrerpriseid.ToLower() + key.companycode.ToLower() + key.serverid.ToLower() + separator + message.EmailSubject.Trim()).ToSafeFileName();

                        bool isFileWriteSuccess = false;
                        // Inside the loop the batch holds at least one message, so the sender-key
                        // check below runs for every message.
                        if (request.Messages.Count() >= 1)
                        {
                            // Sender key formed from the lowercased enterprise, company and server
                            // values with no separator between them.
                            string pair = key.entrerpriseid.ToLower() + key.companycode.ToLower() + key.serverid.ToLower();
                            switch (pair)
                            {
                                // For the two sender keys in these case labels, a message whose
                                // ClientID contains the fixed marker is logged and skipped. It is
                                // not written, counted or integrated. Any other sender key falls
                                // through to normal handling.
                                case "ccpbnebne":
                                case "tmxtlsmel":
                                    if (Library.Extensions.ToSafeLowerString(message.ClientID).Contains("logixboard"))
                                    {
                                        log.Information("Sender ID             : " + key.entrerpriseid.ToLower() + key.companycode.ToLower() + key.serverid.ToLower());
                                        log.Information("Recipient ID          : " + message.ClientID);
                                        log.Information("Message Purpose       : " + message.EmailSubject);
                                        log.Information("Message disregarded!");
                                        continue;
                                    }

                                    break;
                                default:
                                    break;
                            }

                        }

                        // Set before the write; saveXMLFile overwrites it through its out
                        // parameter.
                        isFileWriteSuccess = true;
                        try
                        {
                            // Folder per recipient, sender and subject. The variable outlives the
                            // loop, so InitiateIntegration receives the folder of the last message
                            // handled.
                            tempfolder = Path.Combine(GlobalVariables.appsettings["TempFolder"], recipientwithxmldetails).isDirectoryExist();
                            // Length of the still-encoded incoming stream, not of the decompressed
                            // bytes that are written. It is the size passed to the free-space
                            // check.
                            long incomingdatastreamsize = message.MessageStream.Length;
                            // When the name already exists in the folder, the helper's numbered
                            // name is used before the full path is built.
                            if (File.Exists(Path.Combine(tempfolder, filename)))
                                filename = Library.Extensions.AppendFileNumberIfExists(Path.Combine(tempfolder, filename));

                            var xmloutbound_file = Path.Combine(tempfolder, filename);
                            log.Information(string.Format("Details: {0}; {1}; {2}; {3}; {4}; {5};",
                                                          message.ApplicationCode,
                                                          OperationContext.Current.ServiceSecurityContext.PrimaryIdentity.Name,
                                                          message.ClientID,
                                                          message.EmailSubject,
                                                          message.MessageTrackingID,
                                                          message.FileName));
                            log.Information("RecipientID: " + message.ClientID);
                            // Writes to the temp folder only if the helper reports room for the
                            // incoming size.
                            if (Library.Extensions.IsDiskSpaceAvailable(tempfolder, incomingdatastreamsize))
                            {
                                saveXMLFile(out emailsubject, log, xmloutbound_file, ref msgFiles, ref msgCount, message, key, out isFileWriteSuccess);
                            }
                            else 
                            {
                                // With too little room, the drive letter "E:" in the path is
                                // swapped for "F:" and the file is written there; a path without
                                // "E:" is left as is. The file is still added to msgFiles. It is
                                // also reported as disk-full, so the batch stops before
                                // integration.
                                string diskfull_filename = xmloutbound_file.Replace("E:", "F:");
                                saveXMLFile(out emailsubject, log, diskfull_filename, ref msgFiles, ref msgCount, message, key, out isFileWriteSuccess);
                                // These flags are set after the write, so the alternate-drive copy
                                // still counts as a failed write for this batch.
                                isFileWriteSuccess = false;
                                isDiskFull = true;
                                errorfiles_diskfull.Add(new ErrorFile
                                {
                                    filename = filename,
                                    model = new RecipientIntegrationModel
                                    {
                                        errormsg = "Disk Full!!!!"
                                    }
                                });
                            }
                        }
                        catch (IOException e)
                        {
                            // Any IOException from folder preparation or writing is treated as
                            // disk-full. The file is recorded for the alert email and the loop
                            // moves on to the next message. Exceptions of other types go to the
                            // outer catch and end the batch.
                            isDiskFull = true;
                            isFileWriteSuccess = false;
                            Console.WriteLine("An error occurred while writing the file: " + e.Message);
                            errorfiles_diskfull.Add(new ErrorFile
                            {
                                filename = filename,
                                model = new RecipientIntegrationModel
                                {
                                    errormsg = "An error occurred while writing the file: " + e.Message + " Disk Full!!!!"
                                }
                            });
                        }
                    }

                    // One disk-full message is enough to send a single alert listing the affected
                    // files and return. Files that were saved in this batch stay in their temp
                    // folders and are not integrated. "Send Stream End" is not logged.
                    if (isDiskFull)
                    {
                        string body = Helper.getBody(errorfiles_diskfull, log);
                        log.Information("Initiates Sending Email ");
                        // The email provider is built with a fixed SMTP host on port 587.
                        IEmailProvider emailProvider = new EmailProvider("mail.smtp2go.com", 587, "integration@mailer.example", "SMTP_PASSWORD_PLACEHOLDER", log);
                        // Aggregate with no seed throws on an empty Emails list. The outer catch
                        // then logs the exception instead of sending.
                        log.Information("Sending Email to " + GlobalVariables.Emails.Aggregate((a, b) => a + ", " + b));
                        // Subject is "DISK FULL!!!" followed by the configured email_subject and
                        // the current UTC time.
                        emailProvider.Send(GlobalVariables.Emails, "noreply@mailer.example", string.Format("DISK FULL!!! {0} {1}", GlobalVariables.appsettings["email_subject"], DateTime.UtcNow), body, true);
                        log.Information("Email Send Complete");
                        return;

                    }
                    log.Information("Send Stream End");

                    // Enables TLS 1.0, 1.1 and 1.2 for the whole process before procedures run, so
                    // any HTTPS calls they make can negotiate one of these versions.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    // Integration runs only when at least one file was saved and registered.
                    if (msgFiles.Count() >= 1)
                    {
                        log.Information("Integration Start");
                        // Blocks this WCF thread until the integration task and its email step
                        // finish. clientid is the value from the last message in the batch.
                        InitiateIntegration(log, msgFiles, tempfolder, msgCount, logFilename, integrationModel, recipientModel, clientid).GetAwaiter().GetResult();
                        log.Information("Integration End");
                    }

                    // Flushes Serilog's static logger. The per-call logger is flushed when the
                    // using block disposes it.
                    Serilog.Log.CloseAndFlush();
                }
                catch (Exception ex)
                {
                    // Writes the full exception to the shared daily error file, then the message
                    // to the per-call log. The exception is not rethrown, so the caller sees
                    // success.
                    using (var errorLog = new LoggerConfiguration()
                                                  .WriteTo.File(GlobalVariables.Errorlogfile,
                                                                outputTemplate:
                                                                "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
                                                  .CreateLogger())
                    {
                        errorLog.Error(ex, ex.Message ?? "");
                    }
                    log.Error(ex.Message, ex);
                }
            }
        }
        /// <summary>
        /// Writes one decoded message to disk and registers its path under its key in the shared
        /// dictionary. It also reports the lowercased, trimmed subject and raises the message
        /// counter. If the write throws, the exception reaches the caller, and the path is not
        /// registered and the counter is not changed.
        /// </summary>
        static void saveXMLFile(
            out string emailsubject,
            Logger log,
            string xmloutbound_file,
            ref Dictionary<KeyFiles, List<string>> xmlFiles,
            ref int count, eHubGatewayMessage message,
            KeyFiles dictKey,
            out bool isFileWriteSuccess)
        {
            // FileMode.Create truncates a file that already exists at this path instead of
            // failing.
            using (var fileStream = new FileStream(xmloutbound_file, FileMode.Create))
            {
                emailsubject = message.EmailSubject.ToLower().Trim();

                message.MessageStream.DecodeAndDecompress().WriteTo(fileStream);
                isFileWriteSuccess = true;
                // The counter rises only after the bytes are written inside the using block.
                count += 1;
            }
            log.Information("Message Written to file " + xmloutbound_file);
            log.Information("Mesage Datasource: " + dictKey.DataSource);
            // The first file for a key creates its list; later files with an equal key are
            // appended to it.
            if (!xmlFiles.ContainsKey(dictKey))
                xmlFiles.Add(dictKey, new List<string> { xmloutbound_file });
            else
                xmlFiles[dictKey].Add(xmloutbound_file);
        }
        /// <summary>
        /// Runs the saved files through their configured procedures on a thread-pool task, then
        /// emails the errors. The lambda catches its own exceptions, so the email step after the
        /// await always runs with whatever ErrorFiles held when the task stopped. The sourcefolder
        /// and msgcount arguments are received here.
        /// </summary>
        async Task InitiateIntegration(Logger log,
                                       Dictionary<KeyFiles, List<string>> msgFiles,
                                       string sourcefolder,
                                       int msgcount,
                                       string logFilename,
                                       IntegrationModel integrationModel,
                                       RecipientIntegrationModel recipientModel,
                                       string clientid)
        {
            // Captured by the lambda and reassigned inside it. The count check after the await
            // therefore sees the list the task built.
            List<ErrorFile> ErrorFiles = new List<ErrorFile>();
            await Task.Factory.StartNew(() =>
            {
                string emailSubject = string.Empty;
                // The global error list is reset for this run; the errors gathered here go into
                // the local list.
                GlobalVariables.ErrorFiles = new List<ErrorFile>();
                ErrorFiles = new List<ErrorFile>();
                // Starts as Failed and becomes Success only when a procedure returns Failed while
                // deletion is on. It then blocks the final deletion of leftover files, so
                // InvokeMethodReturn.Success here means "keep files".
                InvokeMethodReturn hasGood = InvokeMethodReturn.Failed;
                try
                {
                    // Each pass reruns every file that still exists. With deletion on, files
                    // handled successfully are deleted, so later passes only retry what remains.
                    // RetryPolicyCount 3 gives three passes (3 to 2, 2 to 1, 1 to 0). A value of 0
                    // still gives one pass, because the test runs after the body. With deletion
                    // off there is exactly one pass.
                    do
                    {
                        foreach (var files in msgFiles)
                        {
                            foreach (var item in files.Value)
                            {
                                // Skips files already deleted on an earlier pass or by an earlier
                                // procedure.
                                if (File.Exists(item) == false)
                                    continue;

                                // A new ErrorFile is built for every file on every pass. The
                                // Contains checks below compare against these objects.
                                var errorfile = new ErrorFile();
                                // A fresh model per file, so settings resolved for the previous
                                // file cannot leak into this one.
                                recipientModel = new RecipientIntegrationModel();
                                errorfile.filename = item;
                                // The shared GlobalVariables.msgerror is cleared before each file.
                                GlobalVariables.msgerror = string.Empty;

                                var dirName = Path.GetDirectoryName(item);
                                // The subject is recovered from the folder name.
                                // "...\abc_entcosrv_-_Invoice" splits into two parts and gives
                                // "Invoice". The split runs on the whole directory path, so no
                                // separator, or more than one anywhere in the path, gives an empty
                                // subject.
                                var recipientWithXML = dirName.Split(new[] { "_-_" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                                emailSubject = recipientWithXML.Count == 2 ? recipientWithXML[1] : string.Empty;
                                bool hasFilteredTransaction = false;
                                // GetRecipientSettings fills recipientModel and returns true only
                                // when a message purpose was matched.
                                if (GetRecipientSettings(log, files.Key, logFilename, integrationModel, recipientModel, emailSubject))
                                {
                                    // The first matching filter wins. A filter with msgpurpose_id
                                    // -1 matches when its recipient_id equals this file's
                                    // recipient id, ignoring case and outer spaces. Any other
                                    // filter matches when its msgpurpose_id equals the matched
                                    // purpose's Id. A -1 filter that does not match sets the flag
                                    // to false, but later filters are still checked.
                                    foreach (var filter in integrationModel.msgFilters)
                                    {
                                        if (filter.msgpurpose_id == -1)
                                        {
                                            hasFilteredTransaction = filter.recipient_id.Trim().ToLower() == files.Key.recipientid.Trim().ToLower();
                                        }
                                        else if (recipientModel.msgpurpose.Id == filter.msgpurpose_id)
                                        {
                                            hasFilteredTransaction = true;

                                        }

                                        if (hasFilteredTransaction)
                                            break;
                                    }

                                    // Order of checks: filtered first, then inactive purpose, then
                                    // procedures. An inactive purpose is only logged, so the file
                                    // stays where it is.
                                    if (hasFilteredTransaction)
                                    {
                                        log.Information(string.Format("{0}-{1} Message has been filtered.", recipientModel.msgpurpose.Id, recipientModel.msgpurpose.RecipientId));
                                    }
                                    else if (!recipientModel.msgpurpose.IsActive)
                                    {
                                        log.Information(string.Format("{0}-{1} Message has been deactivated.", recipientModel.msgpurpose.Id, recipientModel.msgpurpose.RecipientId));
                                        log.Information(item + " has been filtered.");
                                    }
                                    else if (recipientModel.procedures != null)
                                    {
                                        // The error entry shares the model object, so error text
                                        // appended below ends up in that model.
                                        errorfile.model = recipientModel;
                                        foreach (var procedure in recipientModel.procedures)
                                        {
                                            log.Information("Invoke " + procedure.procedureName);
                                            // Blocks on each procedure in turn. The file path, the
                                            // logger and the model are forwarded as arguments to
                                            // the invoked method.
                                            var (procedureResult, procedureMsg) = InvokeMethod<(InvokeMethodReturn procedureResult, string procedureMsg)>(log,
                                                                                                                                                          recipientModel,
                                                                                                                                                          item,
                                                                                                                                                          log,
                                                                                                                                                          recipientModel).Result;

                                            // An Error result adds the entry once with that
                                            // procedure's message appended. Any other result
                                            // removes it. With several procedures, the last result
                                            // decides whether the file stays listed.
                                            if (procedureResult == InvokeMethodReturn.Error)
                                            {
                                                if (!ErrorFiles.Contains(errorfile))
                                                {
                                                    errorfile.model.errormsg += procedureMsg;
                                                    ErrorFiles.Add(errorfile);
                                                }
                                            }
                                            else
                                            {
                                                if (ErrorFiles.Contains(errorfile))
                                                {
                                                    ErrorFiles.Remove(errorfile);
                                                }

                                            }

                                            // With deletion on, Success deletes the file at once,
                                            // and a later procedure in this loop then receives a
                                            // path that no longer exists. Failed marks the run so
                                            // leftover files are kept. Error skips to the next
                                            // procedure and leaves the file for the next pass.
                                            if (GlobalVariables.EnableFileDeletion)
                                            {
                                                switch (procedureResult)
                                                {
                                                    case InvokeMethodReturn.Success:
                                                        var myFile = new FileInfo(item);
                                                        myFile.Delete();
                                                        break;
                                                    case InvokeMethodReturn.Failed:
                                                        hasGood = InvokeMethodReturn.Success;
                                                        break;
                                                    default:
                                                        continue;
                                                }

                                            }



                                        }
                                    }
                                    else
                                    {
                                        // Reached when a purpose matched but its procedures list
                                        // is null. The file is recorded with a message naming the
                                        // recipient id.
                                        log.Information("No procedure found for this RecipientId " + files.Key.recipientid);
                                        errorfile.model = new RecipientIntegrationModel();
                                        errorfile.model.errormsg = "No procedure found for this RecipientId " + files.Key.recipientid;
                                        if (!ErrorFiles.Contains(errorfile))
                                            ErrorFiles.Add(errorfile);
                                    }
                                }
                                else
                                {
                                    // The flag is only set in the branch above, so here it is
                                    // false and the else path handles every unmatched file.
                                    if (hasFilteredTransaction)
                                    {
                                        log.Information(clientid + " Message has been filtered.");
                                    }
                                    else
                                    {
                                        // Unlike the equality test above, this looks for -1
                                        // filters whose recipient_id contains the key's recipient
                                        // id as a substring. A filter value "abc_x" therefore
                                        // covers recipient "abc".
                                        var hasClientFiltered = integrationModel.msgFilters.Where(e => e.recipient_id.ToString().ToLower().Trim().Contains(files.Key.recipientid.Trim().ToLower()) && e.msgpurpose_id == -1);
                                        if (hasClientFiltered.Count() >= 1)
                                        {
                                            log.Information(string.Format("{0} Message has been filtered ({1}). {2})", files.Key.recipientid, hasClientFiltered.Count(), JsonConvert.SerializeObject(hasClientFiltered)));

                                        }
                                        else
                                        {
                                            errorfile.model = new RecipientIntegrationModel();
                                            // Multi-line error text with CRLF breaks and padding,
                                            // giving recipient, subject and sender key for the
                                            // email body.
                                            errorfile.model.errormsg = "Integration Record Not Found." +
                                                                       "\r\n                                                              RecipientId(" + files.Key.recipientid + ")" +
                                                                       "\r\n                                                              MessagePurpose(" + emailSubject + ")" +
                                                                       "\r\n                                                              SenderId(" + files.Key.entrerpriseid.Trim() + files.Key.companycode.Trim() + files.Key.serverid.Trim() + ")";

                                            if (!ErrorFiles.Contains(errorfile))
                                                ErrorFiles.Add(errorfile);
                                        }

                                    }
                                }
                            }
                        }

                        // With deletion on, the counter drops by one after every pass, whether or
                        // not any files remain. Once every file is gone, the remaining passes skip
                        // each of them.
                        if (GlobalVariables.EnableFileDeletion)
                        {
                            foreach (var files in msgFiles)
                            {
                                foreach (var item in files.Value)
                                {
                                    if (File.Exists(item))
                                        break;
                                }
                            }

                            RetryPolicyCount--;


                        }
                        else
                        {
                            // With deletion off, files are never removed, so a second pass would
                            // just rerun them; zero ends the loop after one pass.
                            RetryPolicyCount = 0;
                        }
                    } while (RetryPolicyCount >= 1);

                    // After the passes, every listed file is copied into an "error" subfolder next
                    // to it, overwriting any earlier copy. Entries that have a model with at least
                    // one send also get a reprocess copy where a rule matches, plus a database
                    // row.
                    foreach (var item in ErrorFiles)
                    {
                        var errorDirectory = Path.Combine(Path.GetDirectoryName(item.filename), "error").isDirectoryExist();
                        var errorFilename = Path.GetFileName(item.filename);
                        FileInfo originalFile = new FileInfo(item.filename);

                        //eHub Outbound
                        if (item.model != null)
                        {
                            // A model built in the not-found branches has a null sends list, so
                            // those files only get the plain error copy.
                            if (item.model.sends != null)
                            {
                                if (item.model.sends.Count >= 1)
                                {
                                    // Only the first send is examined. If its uri contains the
                                    // fixed marker and the purpose's RecipientId is not the
                                    // excluded key, the file is copied to a folder chosen by that
                                    // send's enterprise_id, trimmed and uppercased.
                                    if (Library.Extensions.ToSafeLowerString(item.model.sends[0].uri).Contains("logixboard")
                                        && Library.Extensions.ToSafeLowerString(item.model.msgpurpose.RecipientId) != "ccpbnebne")
                                    {
                                        // Each listed enterprise id maps to its own reprocess
                                        // folder under the service's E: path. Any other id gets no
                                        // reprocess copy.
                                        switch (item.model.sends[0].enterprise_id.Trim().ToUpper())
                                        {
                                            case "GALBETRA":
                                                originalFile.CopyTo(Path.Combine(@"E:\eAdaptorOutboundService\Reprocess\logixboard".isDirectoryExist(), errorFilename), true);
                                                log.Information("File " + item.filename + " Transfer to E:\\eAdaptorOutboundService\\Reprocess\\logixboard");
                                                break;
                                            case "CALRIVEL":
                                                string destinationFile = Path.Combine(@"E:\eAdaptorOutboundService\Reprocess\logixboard_calrivel".isDirectoryExist(), errorFilename);
                                                originalFile.CopyTo(destinationFile, true);
                                                log.Information("File " + item.filename + " Transfer to E:\\eAdaptorOutboundService\\Reprocess\\logixboard_calrivel");
                                                break;
                                            case "ELLAVAN":
                                                originalFile.CopyTo(Path.Combine(@"E:\eAdaptorOutboundService\Reprocess\logixboard_ellavan".isDirectoryExist(), errorFilename), true);
                                                log.Information("File " + item.filename + " Transfer to E:\\eAdaptorOutboundService\\Reprocess\\logixboard_ellavan");
                                                break;
                                            case "TCF":
                                                originalFile.CopyTo(Path.Combine(@"E:\eAdaptorOutboundService\Reprocess\logixboard_tcf".isDirectoryExist(), errorFilename), true);
                                                log.Information("File " + item.filename + " Transfer to E:\\eAdaptorOutboundService\\Reprocess\\logixboard_tcf");
                                                break;
                                            case "KTL":
                                                originalFile.CopyTo(Path.Combine(@"E:\eAdaptorOutboundService\Reprocess\logixboard_ktl".isDirectoryExist(), errorFilename), true);
                                                log.Information("File " + item.filename + " Transfer to E:\\eAdaptorOutboundService\\Reprocess\\logixboard_ktl");
                                                break;
                                            default:
                                                break;
                                        }

                                    }

                                    else
                                    if (item.model.sends[0].uri.ToLower().Contains("3dlogistics"))
                                        originalFile.CopyTo(Path.Combine(@"E:\eAdaptorOutboundService\Reprocess\3dl_ellavan".isDirectoryExist(), errorFilename), true);

                                    else if (Library.Extensions.ToSafeLowerString(item.model.msgpurpose.RecipientId) == "ccpbnebne")
                                        originalFile.CopyTo(Path.Combine(@"E:\eAdaptorOutboundService\Reprocess\cppbnebne".isDirectoryExist(), errorFilename), true);

                                    //insert into DB table with error path
                                    using (IDbConnection connection = new SqlConnection(constring))
                                    {
                                        // The row is inserted for every error file with at least
                                        // one send, whichever reprocess rule matched. It stores
                                        // the first send's id and the file's path in the error
                                        // folder. The copy into that folder happens after this
                                        // insert.
                                        connection.Execute(@"INSERT INTO [dbo].[tblReprocessMessage_CM]
                                                             ([sendid]
                                                             ,[filename])
                                                       VALUES
                                                             (@sendid
                                                             ,@filename)",
                                                           new
                                                           {
                                                               sendid = item.model.sends[0].id,
                                                               filename = Path.Combine(errorDirectory.isDirectoryExist(), errorFilename)
                                                           });
                                    }

                                }
                            }

                            // The error-folder copy is made for every entry with a model, after
                            // any reprocess copy and database row.
                            originalFile.CopyTo(Path.Combine(errorDirectory.isDirectoryExist(), errorFilename), true);
                        }
                        //eAdapter Inbound
                        else
                            originalFile.CopyTo(Path.Combine(errorDirectory.isDirectoryExist(), errorFilename), true);
                    }

                    // Delete original file
                    if (GlobalVariables.EnableFileDeletion)
                    {
                        // Runs only when deletion is on and no procedure returned Failed. It then
                        // deletes every file still present, including error files already copied
                        // away. A single Failed result leaves all leftover files in the temp
                        // folders.
                        if (hasGood != InvokeMethodReturn.Success)
                        {
                            foreach (var files in msgFiles)
                            {
                                foreach (var item in files.Value)
                                {
                                    if (File.Exists(item))
                                    {
                                        FileInfo myFile = new FileInfo(item);
                                        myFile.Delete();
                                    }
                                    else
                                    {
                                        continue;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception stops the rest of the passes, the copies and the deletions.
                    // The email step after the await still runs with the errors gathered so far.
                    using (var errorLog = new LoggerConfiguration()
                                                  .WriteTo.File(GlobalVariables.Errorlogfile,
                                                                outputTemplate:
                                                                "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
                                                  .CreateLogger())
                    {
                        errorLog.Error(ex, ex.Message ?? "");
                    }
                    log.Error(ex.Message, ex);
                }

            })
                .ConfigureAwait(false);

            // Logged after the task finishes, from the list the task assigned.
            log.Information(string.Format("Has Error :{0}", ErrorFiles.Count >= 1));

            // An email goes out only when the global monitoring flag is on and at least one error
            // remains.
            if (GlobalVariables.Enable_Email_Monitoring)
            {
                if (ErrorFiles.Count >= 1)
                {
                    string body = Helper.getBody(ErrorFiles, log);
                    log.Information("Compose Email Body: " + body);
                    // An empty body from the helper means no email is sent.
                    if (!string.IsNullOrEmpty(body))
                    {
                        log.Information("Initiates Sending Email ");
                        IEmailProvider emailProvider = new EmailProvider("mail.smtp2go.com", 587, "integration@mailer.example", "SMTP_PASSWORD_PLACEHOLDER", log);
                        log.Information("Sending Email to " + GlobalVariables.Emails.Aggregate((a, b) => a + ", " + b));
                        // Subject is the configured email_subject followed by the current UTC
                        // time.
                        emailProvider.Send(GlobalVariables.Emails, "noreply@mailer.example", string.Format("{0} {1}", GlobalVariables.appsettings["email_subject"], DateTime.UtcNow), body, true);
                        log.Information("Email Send Complete");
                    }
                }
            }

        }
        /// <summary>
        /// Loads the message purposes, procedures, sends, XSLT files, recipient counts and message
        /// filters into the shared model. counter is raised on each attempt. When the exception
        /// text contains "login failed", the method calls itself again with no delay. The first
        /// call moves counter from 0 to 1, and the attempt with counter 11 gives up, so at most 11
        /// attempts are made. Any other error returns false at once. Lists loaded before a failure
        /// stay assigned.
        /// </summary>
        bool SetIntegrationModel(Logger log, ref int counter, ref IntegrationModel integrationModel)
        {
            bool isConnected = true;
            counter += 1;
            // sql is reassigned before each query, so the error log shows the statement that was
            // running when it failed.
            var sql = "SELECT * FROM [dbo].[tblMessagePurposeConfiguration]";
            try
            {
                using (IDbConnection connection = new SqlConnection(constring))
                {
                    integrationModel.msgpurpose = connection.Query<tblMessagePurposeConfiguration>(sql).ToList();

                    // Statement built from the model type by the library helper.
                    sql = Library.Extensions.GenerateSelect(new tblProcedure());
                    integrationModel.procedures = connection.Query<tblProcedure>(sql).ToList();

                    sql = Library.Extensions.GenerateSelect(new tblSend());
                    integrationModel.send = connection.Query<tblSend>(sql).ToList();

                    sql = Library.Extensions.GenerateSelect(new tblXsltFile());
                    integrationModel.xsltFiles = connection.Query<tblXsltFile>(sql).ToList();

                    sql = Library.Extensions.GenerateSelect(new tblRecipientCountMsg());
                    integrationModel.recipientcountmsg = connection.Query<tblRecipientCountMsg>(sql).ToList();
                    // Filters are read with a fixed column list.
                    integrationModel.msgFilters = connection.Query<tblMsgFilter>("SELECT  [id],[msgpurpose_id],[recipient_id],[status] FROM[tblMsgFilter]").ToList();
                    log.Information(string.Format("Database connection success. {0}", integrationModel.msgpurpose.Count()));
                }
            }
            catch (SqlException ex)
            {
                using (var errorLog = new LoggerConfiguration()
                                              .WriteTo.File(GlobalVariables.Errorlogfile,
                                                            outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
                                              .CreateLogger())
                {
                    // SQL errors are logged together with the statement text before the retry
                    // decision.
                    errorLog.Error(ex, ex.Message + " " + sql);
                }
                log.Error(ex.Message, ex);
                // Only the exception text decides the retry. Any other SqlException ends the
                // attempts with false.
                if (ex.Message.ToLower().Contains("login failed"))
                {
                    isConnected = counter > 10 ? false : SetIntegrationModel(log, ref counter, ref integrationModel);
                }
                else
                    isConnected = false;
            }
            catch (Exception ex)
            {
                // Non-SQL exceptions follow the same rule: retry on "login failed" in the message,
                // otherwise false.
                using (var errorLog = new LoggerConfiguration()
                                              .WriteTo.File(GlobalVariables.Errorlogfile,
                                                            outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
                                              .CreateLogger())
                {
                    errorLog.Error(ex, ex.Message ?? "");
                }
                log.Error(ex.Message, ex);
                if (ex.Message.ToLower().Contains("login failed"))
                {
                    isConnected = counter > 10 ? false : SetIntegrationModel(log, ref counter, ref integrationModel);
                }
                else
                    isConnected = false;
            }
            return isConnected;
        }
        /// <summary>
        /// Finds the message-purpose row for one file, trying keys in order from most to least
        /// specific. The order is: full key plus subject, full key alone, recipient plus subject,
        /// recipient alone, sender plus recipient, then sender alone. On a match it fills the
        /// model's procedures, sends, XSLT files and recipient count, and records the log file in
        /// tblLogs. It returns false when nothing matches, when the rules below reject the match,
        /// or on any exception.
        /// </summary>
        bool GetRecipientSettings(Logger log, KeyFiles Key, string logFilename, IntegrationModel integrationModel, RecipientIntegrationModel recipientModel, string emailsubject)
        {
            try
            {
                // Full key: recipient, enterprise, company and server joined, lowercased, with
                // outer spaces trimmed. "ABC", "ENT", "CO" and "SRV" give "abcentcosrv".
                var recipientwithxmldetails = (Key.recipientid + Key.entrerpriseid + Key.companycode + Key.serverid).ToLower().Trim();
                // The first row whose RecipientId and MessagePurpose both match, ignoring case and
                // outer spaces. A null RecipientId or MessagePurpose in a row throws, and the
                // catch below then returns false.
                recipientModel.msgpurpose = integrationModel.msgpurpose.Where(e => e.RecipientId.ToLower().Trim() == recipientwithxmldetails && e.MessagePurpose.ToLower().Trim() == emailsubject.ToLower().Trim()).FirstOrDefault();
                var logUse = "FOUND COMPLETE KEY RECORD WITH SUBJECT:" + emailsubject;
                var keyuse = "RECIPIENT ID (" + recipientwithxmldetails + ") MESSAGEPURPOSE(" + emailsubject + ")";
                // Sender key: trimmed enterprise, company and server values, joined and
                // lowercased.
                var senderid = (Key.entrerpriseid.Trim() + Key.companycode.Trim() + Key.serverid.Trim()).ToLower();
                // A file with an empty subject whose recipient id contains the fixed marker is
                // rejected before any fallback lookup runs.
                if (Library.Extensions.isStringEmptyNull(emailsubject) && Library.Extensions.ToSafeLowerString(Key.recipientid).Contains("zalveria"))
                {
                    log.Information("EMAIL SUBJECT         : " + emailsubject);
                    log.Information("SENDER ID FROM KEY    : " + senderid.ToUpper());
                    log.Information("RECIPIENT ID FROM KEY : " + Key.recipientid.ToUpper());
                    log.Error("EADAPTER RECORD NOT FOUND.");
                    return false;
                }
                else if (recipientModel.msgpurpose == null)
                {
                    // Second try: full key alone, dropping the subject.
                    recipientModel.msgpurpose = integrationModel.msgpurpose.Where(e => e.RecipientId.ToLower().Trim() == recipientwithxmldetails).FirstOrDefault();
                    logUse = "FOUND COMPLETE KEY RECORD";
                    keyuse = "RECIPIENT ID (" + recipientwithxmldetails + ")";
                }

                if (recipientModel.msgpurpose == null)
                {
                    // Third try: recipient id alone plus subject, for rows keyed only by
                    // recipient.
                    recipientModel.msgpurpose = integrationModel.msgpurpose.Where(e => e.RecipientId.ToLower().Trim() == Key.recipientid.ToLower().Trim() && e.MessagePurpose.ToLower().Trim() == emailsubject.ToLower().Trim()).FirstOrDefault();
                    logUse = "FOUND REGULAR RECORD WITH EMAIL SUBJECT FOR INTEGRATION";
                    keyuse = "RECIPIENT ID (" + Key.recipientid + ") MESSAGEPURPOSE (" + emailsubject + ")";
                }

                if (recipientModel.msgpurpose == null)
                {
                    // Fourth try: recipient id alone.
                    recipientModel.msgpurpose = integrationModel.msgpurpose.Where(e => e.RecipientId.ToLower().Trim() == Key.recipientid.ToLower().Trim()).FirstOrDefault();
                    logUse = "FOUND REGULAR RECORD FOR INTEGRATION";
                    keyuse = "RECIPIENT ID (" + Key.recipientid + ")";
                }

                if (recipientModel.msgpurpose == null)
                {
                    // Fifth try reverses the order: sender parts first, then recipient, so "ENT",
                    // "CO", "SRV" and "ABC" give "entcosrvabc". The row values are trimmed but
                    // this key is not.
                    recipientwithxmldetails = (Key.entrerpriseid + Key.companycode + Key.serverid + Key.recipientid).ToLower();
                    recipientModel.msgpurpose = integrationModel.msgpurpose.Where(e => e.RecipientId.ToLower().Trim() == recipientwithxmldetails).FirstOrDefault();
                    if (recipientModel.msgpurpose == null)
                    {
                        // Last try: sender parts alone, e.g. "entcosrv".
                        recipientwithxmldetails = (Key.entrerpriseid + Key.companycode + Key.serverid).ToLower();
                        recipientModel.msgpurpose = integrationModel.msgpurpose.Where(e => e.RecipientId.ToLower().Trim() == recipientwithxmldetails).FirstOrDefault();
                    }

                    // These labels are set whether or not the redirection lookup found a row; they
                    // are only logged when one did.
                    logUse = "FOUND REDIRECTION RECORD";
                    keyuse = "RECIPIENT ID (" + recipientwithxmldetails + ")";
                }

                // When the document lacks the marker and the sender is not one of the two listed
                // keys, a matched purpose is dropped if its first send uri contains the marker.
                // The file then takes the not-found path.
                if (!Key.isLogixBoard && senderid != "skyxwlhst" && senderid != "skysnohst" && recipientModel.msgpurpose != null)
                {
                    var uri = integrationModel.send.Where(x => x.msgpurpose_id == recipientModel.msgpurpose.Id).Select(x => x.uri).FirstOrDefault();
                    if (uri != null)
                    {
                        if (uri.ToLower().Contains("logixboard"))
                        {
                            recipientModel.msgpurpose = null;
                        }
                    }

                }

                if (recipientModel.msgpurpose != null)
                {
                    log.Information("LOG USE               : " + logUse);
                    log.Information("KEY USE               : " + keyuse);
                    log.Information("EMAIL SUBJECT         : " + emailsubject);
                    log.Information(logUse);
                    // Procedures are selected by the purpose's ProcedureId; sends, XSLT files and
                    // the count row by the purpose Id.
                    recipientModel.procedures = integrationModel.procedures.Where(p => p.Id == recipientModel.msgpurpose.ProcedureId).ToList();
                    recipientModel.sends = integrationModel.send.Where(s => s.msgpurpose_id == recipientModel.msgpurpose.Id).ToList();
                    recipientModel.xsltFiles = integrationModel.xsltFiles.Where(x => x.msgpurpose_id == recipientModel.msgpurpose.Id).ToList();
                    recipientModel.recipientcountmsg = integrationModel.recipientcountmsg.Where(x => x.msgpurposeid == recipientModel.msgpurpose.Id).FirstOrDefault();

                    // A separate RECORDLOGS.log under LogsFolder records the tblLogs inserts made
                    // here.
                    using (var recordLog = new LoggerConfiguration()
                                          .WriteTo.File(GlobalVariables.appsettings["LogsFolder"] + "/RECORDLOGS.log",
                                                        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
                                          .CreateLogger())
                    {
                        try
                        {
                            using (IDbConnection connection = new SqlConnection(constring))
                            {
                                var sql = string.Empty;
                                // Values for the tblLogs row: this call's log file, the current
                                // UTC time and the purpose id.
                                var parameters = new Dictionary<string, object>
                                                 {
                                                     { "logfile", logFilename },
                                                     { "datestamp", DateTime.UtcNow },
                                                     { "msgpurpose_id", recipientModel.msgpurpose.Id }
                                                 };
                                // Looks for an existing row with this log file and purpose id,
                                // blocking on the async helper. So at most one row is written per
                                // daily log file and purpose.
                                var (isFound, logs) = Library.Extensions.IsRecordFoundAsync("tblLogs", new Dictionary<string, string> { 
                                                                                                    { "logfile", logFilename ?? ""},
                                                                                                    {"msgpurpose_id", string.Format("{0}", recipientModel.msgpurpose.Id)} 
                                                                                                }, connection).Result;

                                if (!isFound)
                                {
                                    // The parameters pass through JSON into a field-to-value
                                    // dictionary for the insert generator, which also receives a
                                    // list naming "id".
                                    var data = JsonConvert.SerializeObject(parameters);
                                    JObject json = JObject.Parse(data);
                                    var fieldsAndValues = json.ToObject<Dictionary<string, object>>();
                                    sql = Library.Extensions.GenerateInsert("tblLogs", fieldsAndValues, new List<string> { "id" });

                                    recordLog.Information(data);
                                    recordLog.Information(sql.Trim());
                                    // Runs the generated SQL text. A failure here is written only
                                    // to RECORDLOGS.log and does not change the true result.
                                    connection.Execute(sql);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            recordLog.Error(ex.Message);
                        }
                    }
                    return true;
                }
                else
                {
                    log.Information("EMAIL SUBJECT         : " + emailsubject);
                    log.Information("SENDER ID FROM KEY    : " + senderid.ToUpper());
                    log.Information("RECIPIENT ID FROM KEY : " + Key.recipientid.ToUpper());
                    log.Error("EADAPTER RECORD NOT FOUND.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any exception in the lookup is logged and treated as no match.
                log.Error(ex.Message, ex);
                return false;
            }

        }
        /// <summary>
        /// Builds the routing key for a message from its namespace-free XML. Known root paths are
        /// tried in a fixed order: shipment, transaction, interchange shipment, interchange
        /// transaction, event, schedule, then native. The first whose probe node exists supplies
        /// every value. If none match, every value is an empty string and the whole document text
        /// is logged. recipientid is always the caller's ClientID.
        /// </summary>
        KeyFiles getKeyFiles(Logger log, string xmlfile, string recipientid)
        {
            KeyFiles result = new KeyFiles();
            result.recipientid = recipientid;
            string noNameSpace = xmlfile.StringRemoveAllNamespaces(null);
            XmlNode DataProvider = null;
            XmlNode CompanyCode = null;
            XmlNode ServerID = null;
            XmlNode EnterpriseID = null;
            XmlNode Datasource = null;

            // isLogixBoard is true when the lowercased text contains the fixed marker anywhere, in
            // any element name or value.
            result.isLogixBoard = noNameSpace.ToLower().Contains("logixboard");

            //UniversalShipment
            XmlNode node = noNameSpace.XMLGetNode(@"/UniversalShipment/Shipment/DataContext/DataProvider");
            // Each branch is chosen by whether DataContext/DataProvider exists. Company code,
            // server, enterprise and data source are then read from the same branch.
            if (node != null)
            {
                DataProvider = noNameSpace.XMLGetNode(@"/UniversalShipment/Shipment/DataContext/DataProvider");
                CompanyCode = noNameSpace.XMLGetNode(@"/UniversalShipment/Shipment/DataContext/Company/Code");
                ServerID = noNameSpace.XMLGetNode(@"/UniversalShipment/Shipment/DataContext/ServerID");
                EnterpriseID = noNameSpace.XMLGetNode(@"/UniversalShipment/Shipment/DataContext/EnterpriseID");
                Datasource = noNameSpace.XMLGetNode(@"/UniversalShipment/Shipment/DataContext/DataSourceCollection");
                SetResult(result, DataProvider, CompanyCode, ServerID, EnterpriseID, Datasource);
                log.Information("XUS " + result.companycode + " " + result.serverid + " " + result.entrerpriseid);
                return result;
            }

            node = noNameSpace.XMLGetNode(@"/UniversalTransaction/TransactionInfo/DataContext/DataProvider");
            if (node != null)
            {
                DataProvider = noNameSpace.XMLGetNode(@"/UniversalTransaction/TransactionInfo/DataContext/DataProvider");
                CompanyCode = noNameSpace.XMLGetNode(@"/UniversalTransaction/TransactionInfo/DataContext/Company/Code");
                ServerID = noNameSpace.XMLGetNode(@"/UniversalTransaction/TransactionInfo/DataContext/ServerID");
                EnterpriseID = noNameSpace.XMLGetNode(@"/UniversalTransaction/TransactionInfo/DataContext/EnterpriseID");
                // The double slash matches a DataSourceCollection at any depth below
                // TransactionInfo, unlike the single-level paths in the other branches.
                Datasource = noNameSpace.XMLGetNode(@"/UniversalTransaction/TransactionInfo//DataContext/DataSourceCollection");
                SetResult(result, DataProvider, CompanyCode, ServerID, EnterpriseID, Datasource);
                log.Information("XUT " + result.companycode + " " + result.serverid + " " + result.entrerpriseid);
                return result;
            }

            //UniversalInterchange
            node = noNameSpace.XMLGetNode(@"/UniversalInterchange/Body/UniversalShipment/Shipment/DataContext/DataProvider");
            if (node != null)
            {
                DataProvider = noNameSpace.XMLGetNode(@"/UniversalInterchange/Body/UniversalShipment/Shipment/DataContext/DataProvider");
                CompanyCode = noNameSpace.XMLGetNode(@"/UniversalInterchange/Body/UniversalShipment/Shipment/DataContext/Company/Code");
                ServerID = noNameSpace.XMLGetNode(@"/UniversalInterchange/Body/UniversalShipment/Shipment/DataContext/ServerID");
                EnterpriseID = noNameSpace.XMLGetNode(@"/UniversalInterchange/Body/UniversalShipment/Shipment/DataContext/EnterpriseID");
                Datasource = noNameSpace.XMLGetNode(@"/UniversalInterchange/Body/UniversalShipment/Shipment/DataContext/DataSourceCollection");
                SetResult(result, DataProvider, CompanyCode, ServerID, EnterpriseID, Datasource);
                log.Information("IXUS " + result.companycode + " " + result.serverid + " " + result.entrerpriseid);
                return result;
            }

            node = noNameSpace.XMLGetNode(@"/UniversalInterchange/Body/UniversalTransaction/TransactionInfo/DataContext/DataProvider");
            if (node != null)
            {
                DataProvider = noNameSpace.XMLGetNode(@"/UniversalInterchange/Body/UniversalTransaction/TransactionInfo/DataContext/DataProvider");
                CompanyCode = noNameSpace.XMLGetNode(@"/UniversalInterchange/Body/UniversalTransaction/TransactionInfo/DataContext/Company/Code");
                ServerID = noNameSpace.XMLGetNode(@"/UniversalInterchange/Body/UniversalTransaction/TransactionInfo/DataContext/ServerID");
                EnterpriseID = noNameSpace.XMLGetNode(@"/UniversalInterchange/Body/UniversalTransaction/TransactionInfo/DataContext/EnterpriseID");
                Datasource = noNameSpace.XMLGetNode(@"/UniversalInterchange/Body/UniversalTransaction/TransactionInfo/DataContext/DataSourceCollection");
                SetResult(result, DataProvider, CompanyCode, ServerID, EnterpriseID, Datasource);
                log.Information("IXUT " + result.companycode + " " + result.serverid + " " + result.entrerpriseid);
                return result;
            }

            node = noNameSpace.XMLGetNode(@"/UniversalInterchange/Body/UniversalEvent/Event/DataContext/DataProvider");
            if (node != null)
            {
                DataProvider = noNameSpace.XMLGetNode(@"/UniversalInterchange/Body/UniversalEvent/Event/DataContext/DataProvider");
                CompanyCode = noNameSpace.XMLGetNode(@"/UniversalInterchange/Body/UniversalEvent/Event/DataContext/Company/Code");
                ServerID = noNameSpace.XMLGetNode(@"/UniversalInterchange/Body/UniversalEvent/Event/DataContext/ServerID");
                EnterpriseID = noNameSpace.XMLGetNode(@"/UniversalInterchange/Body/UniversalEvent/Event/DataContext/EnterpriseID");
                Datasource = noNameSpace.XMLGetNode(@"/UniversalInterchange/Body/UniversalEvent/Event/DataContext/DataSourceCollection");
                SetResult(result, DataProvider, CompanyCode, ServerID, EnterpriseID, Datasource);
                log.Information("XUE " + result.companycode + " " + result.serverid + " " + result.entrerpriseid);
                return result;
            }

            //UniversalSchedule
            node = noNameSpace.XMLGetNode(@"/UniversalInterchange/Body/UniversalSchedule/Schedule/DataContext/DataProvider");
            if (node != null)
            {
                DataProvider = noNameSpace.XMLGetNode(@"/UniversalInterchange/Body/UniversalSchedule/Schedule/DataContext/DataProvider");
                CompanyCode = noNameSpace.XMLGetNode(@"/UniversalInterchange/Body/UniversalSchedule/Schedule/DataContext/Company/Code");
                ServerID = noNameSpace.XMLGetNode(@"/UniversalInterchange/Body/UniversalSchedule/Schedule/DataContext/ServerID");
                EnterpriseID = noNameSpace.XMLGetNode(@"/UniversalInterchange/Body/UniversalSchedule/Schedule/DataContext/EnterpriseID");
                // Here the data source is read from the Schedule element itself, not from its
                // DataContext.
                Datasource = noNameSpace.XMLGetNode(@"/UniversalInterchange/Body/UniversalSchedule/Schedule/DataSourceCollection");
                SetResult(result, DataProvider, CompanyCode, ServerID, EnterpriseID, Datasource);
                log.Information("XUK " + result.companycode + " " + result.serverid + " " + result.entrerpriseid);
                return result;
            }

            //NATIVE (WMS_SOH, WMS_POH, WMS_HU)
            node = noNameSpace.XMLGetNode(@"/UniversalInterchange/Body/Native/Header/DataContext/Company");

            // The native branch is chosen by the presence of the Company element, because the
            // branches above all probe DataProvider instead.
            if (node != null)
            {
                DataProvider = noNameSpace.XMLGetNode(@"/UniversalInterchange/Body/Native/Header/DataContext/DataProvider");
                CompanyCode = noNameSpace.XMLGetNode(@"/UniversalInterchange/Body/Native/Header/DataContext/Company/Code");
                ServerID = noNameSpace.XMLGetNode(@"/UniversalInterchange/Body/Native/Header/DataContext/ServerID");
                EnterpriseID = noNameSpace.XMLGetNode(@"/UniversalInterchange/Body/Native/Header/DataContext/EnterpriseID");
                // The native data source is read at Header level, not under DataContext.
                Datasource = noNameSpace.XMLGetNode(@"/UniversalInterchange/Body/Native/Header/DataSourceCollection");
                SetResult(result, DataProvider, CompanyCode, ServerID, EnterpriseID, Datasource);
                log.Information("NATIVE " + result.companycode + " " + result.serverid + " " + result.entrerpriseid);
                return result;
            }

            // None of the known roots matched, so the full document text is written to the log for
            // diagnosis.
            log.Information(string.Format("Empty {0} {1} {2} {3}", result.companycode, result.serverid, noNameSpace, Datasource));
            SetResult(result, DataProvider, CompanyCode, ServerID, EnterpriseID, Datasource);


            return result;
        }

        /// <summary>
        /// Copies each node's InnerText into the key; a null node becomes an empty string, so later
        /// string operations on the key never see null from here.
        /// </summary>
        static void SetResult(KeyFiles result, XmlNode DataProvider, XmlNode CompanyCode, XmlNode ServerID, XmlNode EnterpriseID, XmlNode Datasource)
        {
            result.DataProvider = DataProvider != null ? DataProvider.InnerText : "";
            result.companycode = CompanyCode != null ? CompanyCode.InnerText : "";
            result.serverid = ServerID != null ? ServerID.InnerText : "";
            result.entrerpriseid = EnterpriseID != null ? EnterpriseID.InnerText : "";
            result.DataSource = Datasource != null ? Datasource.InnerText : "";
        }
        /// <summary>
        /// Throws a FaultException, which WCF returns to the client as a SOAP fault, when the
        /// folder does not exist.
        /// </summary>
        public void ValidateDirectory(string destinationFolder)
        {
            if (!Directory.Exists(destinationFolder))
                throw new FaultException("No destination folder for received messages has been specified.");
        }

        /// <summary>
        /// Calls the configured procedure through InvokerHelper and turns its result into
        /// (InvokeMethodReturn, string). T must be exactly that tuple type, because each return
        /// boxes the tuple and unboxes it as T. A (true, msg) result maps to Success and (false,
        /// msg) to Error. A result of any other shape, or any exception, gives Failed, which
        /// InitiateIntegration treats as a reason to keep the files.
        /// </summary>
        public static async Task<T> InvokeMethod<T>(Logger log, RecipientIntegrationModel recipientIntegration, params object[] args)
        {
            (bool procedureResult, string procedureMsg) tupleResult = default;

            try
            {
                // The model, logger and AppPath setting go to the helper together with the
                // caller's arguments.
                var result = await InvokerHelper.InvokeModelMethod(recipientIntegration, log, GlobalVariables.AppPath, args);

                // Pattern match for tuples
                if (result is ValueTuple<bool, string> returnedTuple)
                {
                    tupleResult = returnedTuple;

                    switch (tupleResult.procedureResult)
                    {
                        case true:
                            return (T)(object)(InvokeMethodReturn.Success, tupleResult.procedureMsg);
                        case false:
                            return (T)(object)(InvokeMethodReturn.Error, tupleResult.procedureMsg);
                        default:
                            return (T)(object)(InvokeMethodReturn.Failed, tupleResult.procedureMsg);
                    }
                }
                else
                {
                    // Any return value that is not a (bool, string) tuple is logged as a warning
                    // and reported as Failed.
                    log.Warning("InvokeModelMethod did not return the expected tuple.");
                    return (T)(object)(InvokeMethodReturn.Failed, "Unexpected result format.");
                }
            }
            catch (Exception ex)
            {
                using (var errorLog = new LoggerConfiguration()
                    .WriteTo.File(GlobalVariables.Errorlogfile, outputTemplate:
                        "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
                    .CreateLogger())
                {
                    // The exception goes to the shared error file as well as the per-call log.
                    errorLog.Error(ex, "ProcedureName(Invoke Method): " + ex.Message);
                }

                log.Error(ex, "ProcedureName(Invoke Method): " + ex.Message);
                return (T)(object)(InvokeMethodReturn.Failed, "ProcedureName(Invoke Method): " + ex.Message);
            }
        }




        /// <summary>
        /// Maps a content-type name to its MIME string. Enum.Parse is case-sensitive here and
        /// throws ArgumentException for a name that is not in contentType. For example, "json"
        /// gives "application/json" and "iam" gives "application/".
        /// </summary>
        static string ContentType(string contenttype)
        {
            switch ((contentType)Enum.Parse(typeof(contentType), contenttype))
            {
                case contentType.xml:
                    return "application/xml";
                case contentType.json:
                    return "application/json";
                case contentType.text:
                    return "application/text";
                case contentType.html:
                    return "application/html";
                case contentType.iam:
                    return "application/";
                default: { return string.Empty; }
            }
        }
    }
}
