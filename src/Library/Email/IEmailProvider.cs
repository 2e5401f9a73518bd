/*
 * Contract for sending one mail, plain or HTML, to a list of recipients.
 */
using System.Collections.Generic;

namespace Library.Email
{
    public interface IEmailProvider
    {
        void Send(List<string> to, string from, string subject, string body, bool isHtml);
    }
}
