namespace Library.Models
{
    /// <summary>
    /// Row of tblMessagePurposeConfiguration linking a recipient and message purpose to a
    /// ProcedureId.
    /// </summary>
    public class tblMessagePurposeConfiguration
    {
        public int Id { get; set; }
        public string RecipientId { get; set; }
        public string MessagePurpose { get; set; }
        public bool IsActive { get; set; }
        public int ProcedureId { get; set; }
    }
}
