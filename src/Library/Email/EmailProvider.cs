/*
 * Sends one mail over SMTP with a server and credentials fixed at construction, and logs each send
 * through Serilog, behind IEmailProvider.
 */
using Serilog.Core;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;

namespace Library.Email
{
    public class EmailProvider : IEmailProvider
    {
        readonly string host;
        readonly int port;
        readonly string userName;
        readonly string password;
        readonly Logger log;

        public EmailProvider(string host, int port, string userName, string password, Logger log)
        {
            this.host = host;
            this.port = port;
            this.userName = userName;
            this.password = password;
            this.log = log;
        }

        public void Send(List<string> to, string from, string subject, string body, bool isHtml)
        {
            using (var client = new SmtpClient(host, port))
            using (var mail = new MailMessage { From = new MailAddress(from), Subject = subject, Body = body, IsBodyHtml = isHtml })
            {
                // Credentials go on each new client because a client is created and disposed on
                // every call.
                client.Credentials = new NetworkCredential(userName, password);
                // Each string is parsed by MailAddressCollection.Add; a malformed address throws
                // FormatException before anything is sent.
                to.ForEach(mail.To.Add);
                log.Information(string.Format("SMTP {0}:{1} sending \"{2}\"", host, port, subject));
                // SMTP failures reach the caller as exceptions; nothing is caught here.
                client.Send(mail);
            }
        }
    }
}
