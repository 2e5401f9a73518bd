/*
 * Builds the HTML body of the failure mail as a one-row-per-file table and logs how many files it
 * listed.
 */
using Library.Models;
using Serilog.Core;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace TalmeRo.eAdaptorOutboundService
{
    public static class Helper
    {
        // The HTML mail body: each failed file with its model's error message.
        public static string getBody(List<ErrorFile> errorFiles, Logger log)
        {
            var body = new StringBuilder("<html><body><p>The following files failed:</p><table border=\"1\"><tr><th>File</th><th>Error</th></tr>");
            foreach (var item in errorFiles)
            {
                // Both cells are HTML-encoded, so a name such as a<b.xml shows as a&lt;b.xml
                // instead of breaking the table. A null errormsg encodes to null, which
                // AppendFormat writes as an empty cell.
                body.AppendFormat("<tr><td>{0}</td><td>{1}</td></tr>", WebUtility.HtmlEncode(item.filename), WebUtility.HtmlEncode(item.model.errormsg));
            }
            body.Append("</table></body></html>");
            log.Information(string.Format("Email body lists {0} failed file(s)", errorFiles.Count));
            return body.ToString();
        }
    }
}
