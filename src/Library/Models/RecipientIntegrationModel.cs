/*
 * Holds a single purpose configuration row and a single count row, plus lists of procedures, sends
 * and XSLT files, and an errormsg that Helper.getBody writes into the failure mail.
 */
using System.Collections.Generic;

namespace Library.Models
{
    public class RecipientIntegrationModel
    {
        public tblMessagePurposeConfiguration msgpurpose { get; set; }
        public List<tblProcedure> procedures { get; set; }
        public List<tblSend> sends { get; set; }
        public List<tblXsltFile> xsltFiles { get; set; }
        public tblRecipientCountMsg recipientcountmsg { get; set; }
        public string errormsg { get; set; }
    }
}
