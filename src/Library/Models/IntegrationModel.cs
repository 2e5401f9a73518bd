/*
 * Groups lists of configuration rows of six table types into one object. It holds data only, and
 * each list is null until set.
 */
using System.Collections.Generic;

namespace Library.Models
{
    public class IntegrationModel
    {
        public List<tblMessagePurposeConfiguration> msgpurpose { get; set; }
        public List<tblProcedure> procedures { get; set; }
        public List<tblSend> send { get; set; }
        public List<tblXsltFile> xsltFiles { get; set; }
        public List<tblRecipientCountMsg> recipientcountmsg { get; set; }
        public List<tblMsgFilter> msgFilters { get; set; }
    }
}
